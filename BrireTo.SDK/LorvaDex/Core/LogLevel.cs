namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Ordered from quiet to verbose: an entry is written when its level is at or below the log's
    /// level, so Off writes nothing.
    /// </summary>
    public enum LogLevel
    {
        Off,
        Critical,
        Error,
        Warning,
        Info,
        DebugLow,
        DebugMedium
    }
}
