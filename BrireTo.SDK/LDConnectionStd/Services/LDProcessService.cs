/*
 * Starts or reuses one local connection server process and learns the port it listens on.
 * LaunchConnectionServer first asks any running server for its port over the named pipe
 * LDConnectionServer_singleton, sending this process's id. If there is no usable reply, it starts
 * the executable at ConnectionServerPath, polls until a server process appears, and asks the pipe
 * again with a longer timeout. The port found, or 0, completes a shared TaskCompletionSource that
 * WaitUntilConnectionServerIsRunningAndReady returns, so callers can await it before or after the
 * launch runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading.Tasks;

using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDConnectionStd.Interface;

namespace BrireTo.SDK.LDConnectionStd.Services
{
    public class LDProcessService : ILDProcessService
    {
        public string ConnectionServerPath
        {
            get;
            set;
        }

        /// <summary>
        /// True when any process named LDConnectionServer or LDConnectionService exists, whatever
        /// its path; it decides whether to query an existing server and detects a fresh launch.
        /// </summary>
        public bool IsConnectionServerRunning
        {
            get
            {
                return Process.GetProcessesByName("LDConnectionServer").Concat(Process.GetProcessesByName("LDConnectionService")).Any();
            }
        }

        /// <summary>
        /// Polls every 100 ms with no time limit, so the task never completes if no server process
        /// appears; the extra 50 ms gives a new process time before the pipe is queried.
        /// </summary>
        public Task WaitUntilConnectionServerLaunch()
        {
            Func<Task> b = async () =>
            {
                while (!IsConnectionServerRunning)
                {
                    await Task.Delay(100);
                }

                // Be sure connection server is done being initialized. 
                await Task.Delay(50);
            };

            return Task.Run(b);
        }

        /// <summary>
        /// Completes only when LaunchConnectionServer sets the result; tasks taken earlier finish
        /// later with that same port, or 0 if no reply was obtained.
        /// </summary>
        public Task<ushort> WaitUntilConnectionServerIsRunningAndReady()
        {
            return _portTask.Task;
        }

        /// <summary>
        /// Queries the pipe synchronously with the default 1-second timeout and launches nothing;
        /// the port is 0 on any failure.
        /// </summary>
        public Task<ushort> WaitUntilConnectionServerReady()
        {
            return Task.FromResult(GetServerPort(Process.GetCurrentProcess().Id).port);
        }

        /// <summary>
        /// Completes the shared port task, so a second call on the same instance makes SetResult
        /// throw.
        /// </summary>
        public virtual async void LaunchConnectionServer()
        {
            if (string.IsNullOrEmpty(ConnectionServerPath))
            {
                throw new InvalidOperationException("ConnectionServerPath must be set prior to calling LaunchConnectionServer.");
            }

            bool launch = true;
            int procId = Process.GetCurrentProcess().Id;

            ushort port = 0;

            if (IsConnectionServerRunning)
            {
                // Check if server is able to be used. 
                // If not it will return true because it closed fine or an exception has been thrown. Meaning we need to start a new instance. 
                (launch, port) = GetServerPort(procId);
            }

            if (launch)
            {
                // Every argument after the first is quoted again, so for process id 1234 and
                // remaining arguments a and b c the server receives 1234 "a" "b c".
                string args = string.Join(" ", LDEnvironmentLegacy.CommandLineArgs.Skip(1).Select(a => "\"" + a + "\"").ToArray());
                string forwardedArguments = string.Format("{0} {1}", procId, args);
                ProcessWindowStyle processWindowStyle = ProcessWindowStyle.Hidden;

                // The window starts minimized instead of hidden when debug mode is on or any
                // argument equals showconnserver, ignoring case.
                if (LDEnvironmentLegacy.Debug || LDEnvironmentLegacy.CommandLineArgs.Any(a => a.ToLower() == "showconnserver"))
                {
                    processWindowStyle = ProcessWindowStyle.Minimized;
                }

                LogFileStd.WriteLog("LaunchConnectionServer(): ProcessStartInfo Args = " + forwardedArguments, LogType.Info, LogLevel.Info, LogOutputType.File);

                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = ConnectionServerPath,
                    Arguments = forwardedArguments,
                    WorkingDirectory = Path.GetDirectoryName(ConnectionServerPath),
                    CreateNoWindow = processWindowStyle == ProcessWindowStyle.Hidden,
                    UseShellExecute = true,
                    WindowStyle = processWindowStyle
                };

                Process.Start(psi);

                await WaitUntilConnectionServerLaunch();

                // Server will respond via named pipe with port. 
                port = GetServerPort(procId, 10000).port;
            }

            _portTask.SetResult(port);
        }

        /// <summary>
        /// Only LDConnectionServer processes whose executable path begins with the full
        /// ConnectionServerPath are killed; LDConnectionService processes are left running.
        /// </summary>
        public void KillConnectionServer()
        {
            var procs = Process.GetProcessesByName("LDConnectionServer");

            foreach (var proc in procs)
            {
                string path = Path.GetFullPath(ConnectionServerPath);

                if (proc.MainModule.FileName.StartsWith(path))
                {
                    proc.Kill();
                }
            }
        }

        /// <summary>
        /// Returns close=true when a new server must be started, on a "closing" reply, on a
        /// timeout or on any other exception, with port 0.
        /// </summary>
        private (bool close, ushort port) GetServerPort(int procId, int timeout = 1000)
        {
            bool close = true;
            ushort port = 0;

            // Be sure it is responsive, if not start a new instance. 
            string name = "LDConnectionServer";

            // The pipe name is fixed, so every client on the machine reaches the same server; the
            // timeout is in milliseconds.
            using (var cs = new NamedPipeClientStream(name + "_singleton"))
            {
                try
                {
                    cs.Connect(timeout);
                    var sw = new StreamWriter(cs);
                    var sr = new StreamReader(cs);

                    // Send over process id to connection server so it can track. 
                    sw.WriteLine($"parent:{procId}");
                    sw.Flush();

                    // Wait for responds with port or closing message. 
                    string output = sr.ReadLine();

                    if (output.StartsWith("closing"))
                    {
                        close = true;

                        string message = $"Will need to start new instance of {name}.";
                        Console.WriteLine(message);
                        LogFileStd.WriteLog(message, LogType.Info, LogLevel.Info, LogOutputType.File);
                    }
                    else
                    {
                        // The port is the last space-separated token, so a reply ending in 5010
                        // yields 5010; a non-numeric or out-of-range token throws and is treated
                        // as a failure.
                        port = ushort.Parse(output.Split(' ').LastOrDefault());
                        close = false;

                        string message = $"Using existing instance of {name}.";
                        Console.WriteLine(message);
                        LogFileStd.WriteLog(message, LogType.Info, LogLevel.Info, LogOutputType.File);
                    }

                    return (close, port);
                }
                catch (TimeoutException toe)
                {
                    // One process per computer, kill and restart. 
                    Process.GetProcessesByName("LDConnectionServer").FirstOrDefault()?.Kill();

                    string message = toe.ToFullExceptionString();
                    LogFileStd.WriteLog("NamedPipeClientStream: Exception:" + Environment.NewLine + message, LogType.Error, LogLevel.Error, LogOutputType.File);
                }
                catch (Exception ex)
                {
                    // close=true means the caller will launch a new instance, and the port stays 0.
                    close = true;
                    // This also covers ReadLine returning null when the server closes the pipe
                    // without replying, since StartsWith then throws.
                    string message = ex.ToFullExceptionString();
                    LogFileStd.WriteLog("NamedPipeClientStream: Exception:" + Environment.NewLine + message, LogType.Error, LogLevel.Error, LogOutputType.File);
                }
            }

            return (close, port);
        }

        #region Member Variables

        private TaskCompletionSource<ushort> _portTask = new TaskCompletionSource<ushort>();

        #endregion Member Variables
    }
}
