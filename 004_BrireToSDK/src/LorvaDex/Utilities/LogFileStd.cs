using System;
using System.Diagnostics;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    /// <summary>
    /// The standard log that code without a log provider of its own writes to: each line goes to
    /// the trace listeners, stamped with the time in the log format of LogProvider.
    /// </summary>
    public static partial class LogFileStd
    {
        public static void WriteLog(string message)
        {
            Trace.WriteLine($"{DateTime.Now:yy-MM-dd HH:mm:ss.fff} {message}");
        }
    }
}
