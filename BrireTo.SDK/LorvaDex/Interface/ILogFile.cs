using System;
using BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.SDK.LorvaDex.Interface
{
    /// <summary>
    /// One log: an entry is written when its level is at or below the log's level.
    /// </summary>
    public interface ILogFile
    {
        void Write(LogLevel level, string msg, LogOutputType writeOutput = LogOutputType.LogFile);

        void Write(LogLevel level, Func<string> msg, LogOutputType writeOutput = LogOutputType.LogFile);

        void Error(Exception ex, LogLevel level = LogLevel.Error);
    }
}
