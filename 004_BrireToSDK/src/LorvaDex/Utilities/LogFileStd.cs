using System;
using System.Diagnostics;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    /// <summary>
    /// The SDK's static log: each entry is written with its time to the trace listeners.
    /// </summary>
    public static class LogFileStd
    {
        public static void WriteLog(string message)
        {
            Trace.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}");
        }
    }
}
