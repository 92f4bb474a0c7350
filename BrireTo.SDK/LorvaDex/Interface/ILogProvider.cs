using BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.SDK.LorvaDex.Interface
{
    /// <summary>
    /// Hands out the log of each log type.
    /// </summary>
    public interface ILogProvider
    {
        ILogFile GetLog(LogType type = LogType.GeneralLog);
    }
}
