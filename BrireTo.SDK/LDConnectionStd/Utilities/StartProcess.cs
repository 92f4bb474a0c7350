/*
 * Locates the local HLD executable and its resource folder through the path provider, reads file
 * versions, and launches external programs. LaunchLDDaemon starts the HLD daemon. When the -loghld
 * argument was given, it pipes the daemon's stdout and stderr into a per-process log file that is
 * appended to on each launch and kept in _hldLogs until the Exited handler closes it. The Poseidon
 * viewer path comes from a command-line argument or a persisted option. RunProcessAsync wraps a
 * process run in a task that completes with the exit code and collected output once the process
 * has exited and both streams have closed. The HVM and audit import launchers are built on it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDConnectionStd.Interface;
using Newtonsoft.Json;

namespace BrireTo.SDK.LDConnectionStd.Utilities
{
    public sealed class StartProcess : IStartProcess
    {
        /// <summary>
        /// Determines which HLD startup arguments we need to use to capture it's output
        /// </summary>
        private bool _captureHldOutput;

        /// <summary>
        /// Holds the open log writer for each daemon launched with output capture. Result_Exited
        /// removes and closes the entry, and the data handlers write only for processes found here.
        /// </summary>
        private Dictionary<Process, StreamWriter> _hldLogs = new Dictionary<Process, StreamWriter>();

        private IPersistenceManager _options;

        private IJobManager _jobManager;

        private string _rootFolder = string.Empty;
        private readonly IPathProvider _pathProvider;

        /// <summary>
        /// True only when the resolved viewer path, taken from the command line or the stored
        /// option, points to an existing file.
        /// </summary>
        public bool CanLaunchPoseidonViewer => File.Exists(GetPoseidonViewerPath());


        public StartProcess(IPersistenceManager options, IJobManager jobManager, ILdEnvironment ldEnvironment, IPathProvider pathProvider)
        {
            //  -loghld: will capture the output of HLD to the logs folder as HLD_[key].log when HLD 
            //  is started by the application. The key is the given log key or the process id.
            //  This information is appended every time HLD is started.
            if (ldEnvironment.CommandLineArgs.Select(x => x.ToLower()).Contains("-loghld"))
            {
                _captureHldOutput = true;
            }

            _options = options;
            _jobManager = jobManager;
            _pathProvider = pathProvider;
        }
        

        public string ResolveHLDFolderPath()
        {
            return _pathProvider.Hld("");
        }        

        /// <summary>
        /// The HLD executable is HttpLD.exe inside the folder the path provider reports for HLD.
        /// </summary>
        public string ResolveHLDPath()
        {
            return _pathProvider.Hld("HttpLD.exe");
        }

        public string ResolveHLDResourcePath()
        {
            return _pathProvider.HldResource("");
        }

        public string GetLocalHLDVersion()
        {
            return GetLocalHLDVersion(ResolveHLDPath());
        }

        public string GetLocalHLDVersion(string localPath)
        {
            string version = string.Empty;
            if (File.Exists(localPath))
            {
                // A missing file and a file without a file version both give an empty string, so
                // callers never receive null.
                version= FileVersionInfo.GetVersionInfo(localPath)?.FileVersion ?? string.Empty;
            }
            return version;
        }

        #region Daemon support        

        /// <summary>
        /// Both path and arguments must be non-blank, or ArgumentNullException is thrown. The
        /// window style follows a precedence: showWindow gives Normal, otherwise isDebug gives
        /// Minimized, otherwise Hidden. Exceptions after validation are caught, so the caller gets
        /// null if Process.Start failed, or the started process if a later step failed.
        /// </summary>
        public Process LaunchLDDaemon(string daemonPath, string daemonArgs, bool isDebug = false, bool showWindow = false, string logKey = default(string))
        {
            Process daemonProcess = null;
            if (string.IsNullOrWhiteSpace(daemonPath))
            {
                throw new ArgumentNullException(nameof(daemonPath));
            }

            if (string.IsNullOrWhiteSpace(daemonArgs))
            {
                throw new ArgumentNullException(nameof(daemonArgs));
            }

            var dir = Path.GetDirectoryName(daemonPath);

            var style = showWindow ?
                ProcessWindowStyle.Normal
                : isDebug ?
                    ProcessWindowStyle.Minimized
                    : ProcessWindowStyle.Hidden;

            var startInfo = new ProcessStartInfo()
            {
                FileName = daemonPath,
                Arguments = daemonArgs,
                WorkingDirectory = dir,
                CreateNoWindow = true,
                UseShellExecute = true,
                WindowStyle = style
            };

            // Redirecting stdout and stderr requires UseShellExecute to be false, so capture
            // overrides the shell setting above.
            if (_captureHldOutput)
            {
                startInfo.RedirectStandardError = true;
                startInfo.RedirectStandardOutput = true;
                startInfo.UseShellExecute = false;
            }

            try
            {
                daemonProcess = Process.Start(startInfo);

                if (_captureHldOutput)
                {
                    // Without a log key, the process id names the file, e.g. id 4120 gives
                    // HLD_4120.log.
                    logKey = logKey ?? daemonProcess.Id.ToString();
                    // Opened in append mode with shared read/write, so each launch adds to the
                    // same file for a given key and the log can be read while HLD runs. The blank
                    // line and timestamp mark the start of each run.
                    var grepLog = new StreamWriter(File.Open(GetPathProgData.Logs("HLD_" + logKey + ".log"), FileMode.Append, FileAccess.Write, FileShare.ReadWrite));
                    grepLog.WriteLine();
                    grepLog.WriteLine(DateTime.Now.ToString() + ": Starting HLD");
                    // A process object that is already a key gets its writer replaced rather than
                    // added, which avoids a duplicate-key exception.
                    if (!_hldLogs.ContainsKey(daemonProcess))
                    {
                        _hldLogs.Add(daemonProcess, grepLog);
                    }
                    else
                    {
                        _hldLogs[daemonProcess] = grepLog;
                    }
                    daemonProcess.OutputDataReceived += Result_OutputDataReceived;
                    daemonProcess.ErrorDataReceived += Result_ErrorDataReceived;
                    // Reading begins only after the handlers are attached, so no early line is
                    // lost.
                    daemonProcess.BeginOutputReadLine();
                    daemonProcess.BeginErrorReadLine();
                }

                daemonProcess.Exited += Result_Exited;
                // The process handle is passed to the job manager when one was supplied.
                _jobManager?.AddProcess(daemonProcess.Handle);
                
            }
            catch (Exception ex)
            {
                var x = ex.Message;
            }
            return daemonProcess;
        }

        #region Poseidon support

        public Process LaunchPoseidonRemoteView(ushort port, long windowHandle, string title)
        {
            // For example, port 5000, handle 1234 and title X give the arguments "-port 5000 -hwnd
            // 1234 -title X".
            return Process.Start(GetPoseidonViewerPath(), $"-port {port} -hwnd {windowHandle} -title {title}");
        }

        /// <summary>
        /// Takes the argument that follows "-x21viewer", matched case-insensitively; e.g. args
        /// "-x21viewer" "viewer.exe" give "viewer.exe". If the switch is absent or last, this falls
        /// back to the stored Options/PoseidonRemoteView path, which defaults to
        /// ApplicationScreenGrabber.exe next to this assembly.
        /// </summary>
        private string GetPoseidonViewerPath()
        {
            return LDEnvironmentLegacy.CommandLineArgs
                .SkipWhile(x => x.ToLower() != "-x21viewer")
                .Skip(1)
                .FirstOrDefault() ?? _options.GetPath("Options", "PoseidonRemoteView", Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "ApplicationScreenGrabber.exe"));
        }
        #endregion

        #region Event Handlers
        /// <summary>
        /// Acts only on processes that have a capture log. It removes the entry first, flushes and
        /// closes the writer, then unhooks every handler so the process object keeps no references
        /// back to this instance.
        /// </summary>
        private void Result_Exited(object sender, EventArgs e)
        {
            var process = sender as Process;
            if (process != null && _hldLogs.TryGetValue(process, out var log))
            {
                _hldLogs.Remove(process);
                log.Flush();
                log.BaseStream.Flush();
                log.Close();
                log.Dispose();

                process.Exited -= Result_Exited;

                // Each cancel is wrapped on its own, so a failure in one does not skip the other
                // cancel or the unsubscribes below.
                try
                {
                    process.CancelOutputRead();
                }
                catch { }
                try
                {
                    process.CancelErrorRead();
                }
                catch { }
                process.OutputDataReceived -= Result_OutputDataReceived;
                process.ErrorDataReceived -= Result_ErrorDataReceived;
            }
        }

        private void Result_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            // Empty lines and the null that marks end of stream are not written. Each line is
            // tagged SE with a timestamp and flushed at once, so the log stays current while HLD
            // runs.
            if (!string.IsNullOrEmpty(e.Data))
            {
                var process = sender as Process;
                if (process != null && _hldLogs.TryGetValue(process, out var log))
                {
                    log.WriteLine($"{DateTime.Now} SE: {e.Data}");
                    log.Flush();
                    log.BaseStream.Flush();
                }
            }
        }

        private void Result_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            // Mirrors the stderr handler but tags lines SO.
            if (!string.IsNullOrEmpty(e.Data))
            {
                var process = sender as Process;
                if (process != null && _hldLogs.TryGetValue(process, out var log))
                {
                    log.WriteLine($"{DateTime.Now} SO: {e.Data}");
                    log.Flush();
                    log.BaseStream.Flush();
                }
            }
        }

        #endregion
        #endregion

        #region External Process Power Tools

        /// <summary>
        /// Looks for HVMProgrammer.exe beside the host process's main module and runs it with no
        /// arguments. Any exception, including a failed start, becomes a result with Completed
        /// false and the exception text appended to Error.
        /// </summary>
        public async Task<ProcessResult> LaunchHvmProgrammer()
        {
            var result = new ProcessResult();
            try
            {
                var filepath = Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), "HVMProgrammer.exe");

                var arguments = string.Empty;

                result = await RunProcessAsync(filepath, arguments).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                var ex_str = ex.ToFullExceptionString();
                result.Completed = false;
                result.Error += "Exception: " + ex_str;
            }
            return result;
        }

        public async Task<ProcessResult> LaunchImportAuditDB(string auditFile)
        {
            var result = new ProcessResult();
            try
            {
                // This path is resolved beside the executing assembly, whereas the HVM launcher
                // resolves beside the main module.
                var filepath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "ImportAuditDB.exe");

                // The audit file is quoted so that a path with spaces stays one argument; e.g. "a
                // b.db" gives -db "a b.db".
                var arguments = "-db \"" + auditFile + "\" ";

                result = await RunProcessAsync(filepath, arguments).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                var ex_str = ex.ToFullExceptionString();
                result.Completed = false;
                result.Error += "Exception: " + ex_str;
            }
            return result;
        }

        /// <summary>
        /// Runs without a shell or window and redirects all three streams, which the asynchronous
        /// line readers in the Process overload depend on.
        /// </summary>
        public async Task<ProcessResult> RunProcessAsync(string fullPath, string args)
        {

            var info = new ProcessStartInfo(fullPath, args)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };

            return await RunProcessAsync(info).ConfigureAwait(false);
        }

        public async Task<ProcessResult> RunProcessAsync(ProcessStartInfo startInfo)
        {
            // EnableRaisingEvents makes Exited fire, and that event is what completes the task.
            // The process is disposed only after the awaited result is ready.
            using (var process = new Process() { EnableRaisingEvents = true, StartInfo = startInfo })
            {
                return await RunProcessAsync(process).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The returned task completes only after Exited has fired and both output streams have
        /// reported closure. Handlers are attached before Start so no event is missed. If the start
        /// throws or Start returns false, the task is faulted and an InvalidOperationException is
        /// thrown directly to the caller.
        /// </summary>
        public Task<ProcessResult> RunProcessAsync(Process process)
        {
            var result = new ProcessResult();

            var tcs = new TaskCompletionSource<ProcessResult>();

            var outputBuilder = new StringBuilder();
            var outputCloseEvent = new TaskCompletionSource<bool>();
            process.OutputDataReceived += (s, e) =>
            {
                // The output stream has been closed i.e. the process has terminated
                if (e.Data == null)
                {
                    outputCloseEvent.TrySetResult(true);
                }
                else
                {
                    outputBuilder.AppendLine(e.Data);
                }
            };

            var errorBuilder = new StringBuilder();
            var errorCloseEvent = new TaskCompletionSource<bool>();
            process.ErrorDataReceived += (s, e) =>
            {
                // The error stream has been closed i.e. the process has terminated
                if (e.Data == null)
                {
                    errorCloseEvent.TrySetResult(true);
                }
                else
                {
                    errorBuilder.AppendLine(e.Data);
                }
            };

            process.Exited += async (s, e) =>
            {
                // Exited can fire before the last buffered lines arrive, so waiting for both close
                // signals keeps Output and Error from being cut short.
                await Task.WhenAll(outputCloseEvent.Task, errorCloseEvent.Task);

                result.Completed = true;
                result.ExitCode = process.ExitCode;
                result.Output = $"{outputBuilder}";
                result.Error = $"{errorBuilder}";

                tcs.TrySetResult(result);
            };


            bool started = false;
            try
            {
                // A false return is handled like an exception: both lead to the failure branch
                // below.
                started = process.Start();
            }
            catch (Exception ex)
            {
                var ex_str = ex.ToFullExceptionString();
                started = false;
                result.Completed = true;
                result.ExitCode = -1;
                result.Error += Environment.NewLine + "Exception: " + ex_str;
            }

            if (started)
            {
                // Only begin reading the output streams if the process was successfully launched
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
            }
            else
            {
                // There was an error launching the process, cancel the task completion source
                var exception = new InvalidOperationException($"Could not start process: {process}");
                tcs.TrySetException(exception);
                throw exception;
            }

            return tcs.Task;
        }


        #endregion

        #region Poseidon

        /// <summary>
        /// Reads ProductVersion from the same resolved path that CanLaunchPoseidonViewer checks.
        /// GetVersionInfo throws FileNotFoundException if that file is missing.
        /// </summary>
        public string GetPoseidonRemoteViewVersion()
        {
            return FileVersionInfo.GetVersionInfo(GetPoseidonViewerPath()).ProductVersion;
        }
        #endregion
    }

}
