namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Severity of a log entry, from Off (nothing is logged) to the most detailed.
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
