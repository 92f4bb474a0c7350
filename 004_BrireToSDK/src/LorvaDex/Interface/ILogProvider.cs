using BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.SDK.LorvaDex.Interface
{
    /// <summary>
    /// Hands out the logs of the application by type.
    /// </summary>
    public interface ILogProvider
    {
        ILogFile GetLog(LogType type);
    }
}
