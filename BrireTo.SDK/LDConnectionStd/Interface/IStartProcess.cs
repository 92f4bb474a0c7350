/*
 * Locates the local HLD helper and its resource folders, and starts it and other tools. The Launch
 * methods hand back the started Process. The Task<ProcessResult> methods give a result that says
 * whether the run completed, with its exit code and the text from its output and error streams.
 */
using System.Diagnostics;
using System.Threading.Tasks;

namespace BrireTo.SDK.LDConnectionStd.Interface
{
    /// <summary>
    /// Finds the local helper (HLD) and its resources, and starts it and the other tools.
    /// </summary>
    public interface IStartProcess
    {
        bool CanLaunchPoseidonViewer { get; }

        string ResolveHLDFolderPath();

        string ResolveHLDPath();

        string ResolveHLDResourcePath();

        string GetLocalHLDVersion();

        string GetLocalHLDVersion(string localPath);

        /// <summary>
        /// Only daemonPath and daemonArgs are required; logKey defaults to null.
        /// </summary>
        Process LaunchLDDaemon(string daemonPath, string daemonArgs, bool isDebug = false, bool showWindow = false, string logKey = default(string));

        Process LaunchPoseidonRemoteView(ushort port, long windowHandle, string title);

        string GetPoseidonRemoteViewVersion();

        Task<ProcessResult> LaunchHvmProgrammer();

        Task<ProcessResult> LaunchImportAuditDB(string auditFile);

        /// <summary>
        /// A program can be run from a path and an argument string, from a ProcessStartInfo, or
        /// from a ready Process.
        /// </summary>
        Task<ProcessResult> RunProcessAsync(string fullPath, string args);

        Task<ProcessResult> RunProcessAsync(ProcessStartInfo startInfo);

        Task<ProcessResult> RunProcessAsync(Process process);
    }
}
