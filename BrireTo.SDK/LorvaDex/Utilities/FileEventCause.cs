namespace BrireTo.SDK.LorvaDex.Utilities
{
    /// <summary>
    /// Why a file event was raised; 0, which has no name, is an event that did not fail.
    /// </summary>
    public enum FileEventCause
    {
        Failure = 1
    }
}
