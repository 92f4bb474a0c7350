using GalaSoft.MvvmLight.Ioc;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    /// <summary>
    /// Static logging for callers that cannot take an ILogProvider: writes through the ILogProvider
    /// registered in SimpleIoc, and writes nothing while none is registered.
    /// </summary>
    public static class LogFileStd
    {
        public static void WriteLog(string msg, LogType type = LogType.GeneralLog, LogLevel logLevel = LogLevel.Critical,
            LogOutputType writeOutput = LogOutputType.LogFile)
        {
            if (SimpleIoc.Default.TryGetInstance<ILogProvider>(out var logProvider))
            {
                logProvider.GetLog(type).Write(logLevel, msg, writeOutput);
            }
        }
    }
}
