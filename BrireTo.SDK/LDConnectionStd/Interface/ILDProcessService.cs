using System.Threading.Tasks;

namespace BrireTo.SDK.LDConnectionStd.Interface
{
    /// <summary>
    /// Starts, finds and ends the connection server, and gives the port it listens on.
    /// </summary>
    public interface ILDProcessService
    {
        string ConnectionServerPath { get; set; }

        bool IsConnectionServerRunning { get; }

        Task WaitUntilConnectionServerLaunch();

        Task<ushort> WaitUntilConnectionServerIsRunningAndReady();

        Task<ushort> WaitUntilConnectionServerReady();

        void LaunchConnectionServer();

        void KillConnectionServer();
    }
}
