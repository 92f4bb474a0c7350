namespace BrireTo.SDK.LorvaDex.Utilities
{
    /// <summary>
    /// How the sound records of a record are processed for marine mammal protection.
    /// </summary>
    public enum ProcessingType
    {
        NotEnabled,
        ExtractEvents,
        SingleStrikeEvents
    }
}
