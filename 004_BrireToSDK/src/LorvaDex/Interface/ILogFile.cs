using System;
using BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.SDK.LorvaDex.Interface
{
    /// <summary>
    /// One log of an ILogProvider.
    /// </summary>
    public interface ILogFile
    {
        void Error(Exception ex, LogLevel level = LogLevel.Error);
    }
}
