namespace BrireTo.SDK.LorvaDex.Utilities
{
    /// <summary>
    /// Whether a caller that finds the mutex held waits for it: always, or only when no one else
    /// is already waiting.
    /// </summary>
    public enum MutexWaitRule
    {
        Always,
        NextInLine
    }
}
