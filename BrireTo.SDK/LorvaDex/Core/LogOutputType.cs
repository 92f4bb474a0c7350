using System;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Where a log entry goes besides the log file.
    /// </summary>
    [Flags]
    public enum LogOutputType
    {
        LogFile = 1,
        /// <summary>
        /// The same as LogFile.
        /// </summary>
        File = LogFile,
        Console = 2
    }
}
