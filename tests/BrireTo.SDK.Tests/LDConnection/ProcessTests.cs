/*
 * Runs StartProcess and LDProcessService against the helper program from StandInPrograms, copied
 * under the names the SDK looks for. It checks exit codes, captured output, argument quoting, log
 * files and job handles. Each test builds its options, environment and paths in a TempFolder.
 * Tests that copy a program next to the SDK assembly, or register in SimpleIoc, remove the copied
 * program or the registration in finally. Within caps awaited launches at 30 seconds, so a hung
 * child process fails the test instead of stalling the run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using BrireTo.SDK.LDConnectionStd.Interface;
using BrireTo.SDK.LDConnectionStd.Services;
using BrireTo.SDK.LDConnectionStd.Utilities;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.Tests.Utilities;
using GalaSoft.MvvmLight.Ioc;
using Xunit;

namespace BrireTo.SDK.Tests.LDConnection
{
    public class ProcessTests
    {
        /// <summary>
        /// Keeps only the last handle given to AddProcess, so a test can compare it with the
        /// launched process's handle.
        /// </summary>
        private class JobRecorder : IJobManager
        {
            public IntPtr Handle { get; private set; }

            public void AddProcess(IntPtr processHandle) => Handle = processHandle;
        }

        private static async Task<T> Within<T>(Task<T> task, int seconds = 30)
        {
            // Task.WhenAny returns whichever task finishes first, so Assert.Same fails if the
            // delay wins. Awaiting the task again then yields its result or rethrows its
            // exception.
            Assert.Same(task, await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(seconds))));
            return await task;
        }

        private static StartProcess NewStartProcess(TempFolder tmp) =>
            new StartProcess(tmp.NewOptions(), null, tmp.Env, tmp.Paths);

        [Fact]
        public async Task RunProcessAsyncGivesExitCodeAndOutput()
        {
            using (var tmp = new TempFolder())
            {
                var result = await Within(NewStartProcess(tmp).RunProcessAsync(StandInPrograms.HelperProgram, "one \"two three\""));

                Assert.True(result.Completed);
                Assert.Equal(2, result.ExitCode);
                // The quoted "two three" arrives as one argument, so the helper prints two lines,
                // not three.
                Assert.Equal("one" + Environment.NewLine + "two three" + Environment.NewLine, result.Output);
                Assert.StartsWith("HelperProgramStub", result.Error);
                // Starting a file that does not exist is expected to throw
                // InvalidOperationException rather than return a result.
                await Assert.ThrowsAsync<InvalidOperationException>(() => NewStartProcess(tmp).RunProcessAsync(Path.Combine(tmp.Root, "missing"), ""));
            }
        }

        [Fact]
        public async Task LaunchImportAuditDBRunsTheToolBesideTheSdkWithTheFileAsOneArgument()
        {
            using (var tmp = new TempFolder())
            {
                var start = NewStartProcess(tmp);
                // ImportAuditDB.exe is looked up in the SDK assembly's own folder, so the helper
                // is copied there and deleted again in finally.
                string tool = Path.Combine(Path.GetDirectoryName(typeof(StartProcess).Assembly.Location), "ImportAuditDB.exe");
                string audit = Path.Combine(tmp.Root, "audit trail.db");

                // With no tool present, the launch yields a result that is not Completed instead
                // of throwing.
                Assert.False((await Within(start.LaunchImportAuditDB(audit))).Completed);

                StandInPrograms.CopyHelperProgram(Path.GetDirectoryName(tool), "ImportAuditDB.exe");
                try
                {
                    var result = await Within(start.LaunchImportAuditDB(audit));
                    Assert.Equal(2, result.ExitCode);
                    // The audit path contains a space, yet it comes through as a single argument
                    // after -db.
                    Assert.Equal("-db" + Environment.NewLine + audit + Environment.NewLine, result.Output);
                }
                finally
                {
                    File.Delete(tool);
                }
            }
        }

        [Fact]
        public void LaunchLDDaemonStartsTheHelperOnTheHldPathAndLogsItsOutput()
        {
            using (var tmp = new TempFolder())
            {
                string hld = Path.Combine(tmp.Root, "hld");
                // The command line points the HLD folder at a temp folder and turns on HLD
                // logging.
                var env = new LdEnvironment(new NoOpFileSystemHelper(), tmp, new[] { "G4", "--hldPath", hld, "-LogHld" });
                var jobs = new JobRecorder();
                var start = new StartProcess(tmp.NewOptions(), jobs, env, new PathProvider((ILogProvider)null, tmp.NewOptions(), env));

                Assert.Equal(Path.Combine(hld, "HttpLD.exe"), start.ResolveHLDPath());
                // GetLocalHLDVersion gives an empty string while no HttpLD.exe exists at the
                // resolved path.
                Assert.Equal("", start.GetLocalHLDVersion());
                StandInPrograms.CopyHelperProgram(hld, "HttpLD.exe");

                // tmp.Paths is registered for the launch, and the log is read from tmp.Paths.Logs
                // afterwards. Unregister in finally keeps the registration from reaching other
                // tests.
                SimpleIoc.Default.Register<IPathProvider>(() => tmp.Paths);
                try
                {
                    using (var daemon = start.LaunchLDDaemon(start.ResolveHLDPath(), "-port 5000", logKey: "key"))
                    {
                        Assert.True(daemon.WaitForExit(30000));
                        // After the timed wait, the parameterless WaitForExit also waits for the
                        // redirected output handlers to finish, so every line is logged before the
                        // file is read.
                        daemon.WaitForExit();
                        Assert.Equal(2, daemon.ExitCode);
                        // The launch handed the daemon's process handle to the job manager.
                        Assert.Equal(daemon.Handle, jobs.Handle);
                    }

                    // FileShare.ReadWrite lets the log be opened while its writer may still hold
                    // it open.
                    using (var log = new StreamReader(new FileStream(tmp.Paths.Logs("HLD_key.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    {
                        var lines = log.ReadToEnd().Split(Environment.NewLine);
                        // The test expects the start message on the log's second line. Lines of
                        // standard output and standard error carry the prefixes SO: and SE:.
                        Assert.EndsWith(": Starting HLD", lines[1]);
                        Assert.Contains(lines, l => l.EndsWith(" SO: -port"));
                        Assert.Contains(lines, l => l.EndsWith(" SE: HttpLD.exe"));
                    }
                }
                finally
                {
                    SimpleIoc.Default.Unregister<IPathProvider>();
                }
            }
        }

        [Fact]
        public void PoseidonViewerIsStartedFromTheOptionWithPortWindowAndTitle()
        {
            using (var tmp = new TempFolder())
            {
                Assert.NotNull(SharedEnvironment.Registered);
                var options = tmp.NewOptions();
                var start = new StartProcess(options, null, tmp.Env, tmp.Paths);
                string viewer = Path.Combine(tmp.Root, "viewer", "ApplicationScreenGrabber.exe");
                options.SetPath("Options", "PoseidonRemoteView", viewer);
                // CanLaunchPoseidonViewer is false while nothing exists at the PoseidonRemoteView
                // path, and it turns true once the helper is copied there.
                Assert.False(start.CanLaunchPoseidonViewer);

                StandInPrograms.CopyHelperProgram(Path.GetDirectoryName(viewer), Path.GetFileName(viewer));
                Assert.True(start.CanLaunchPoseidonViewer);
                using (var process = start.LaunchPoseidonRemoteView(5000, 42, "Remote"))
                {
                    Assert.True(process.WaitForExit(30000));
                    Assert.Equal(6, process.ExitCode);
                }
            }
        }

        [Fact]
        public async Task LaunchConnectionServerGivesTheStandInsPortAndKillEndsIt()
        {
            Assert.NotNull(SharedEnvironment.Registered);
            // ConnectionServerPath points at the LDConnectionServer program that sits in the test
            // output folder.
            var service = new LDProcessService { ConnectionServerPath = StandInPrograms.ConnectionServer };
            try
            {
                Assert.False(service.IsConnectionServerRunning);

                service.LaunchConnectionServer();
                // The port reported once the server is ready is then confirmed by an actual TCP
                // connection.
                ushort port = await Within(service.WaitUntilConnectionServerIsRunningAndReady());

                Assert.NotEqual(0, port);
                Assert.True(service.IsConnectionServerRunning);
                using (var client = new TcpClient())
                {
                    await client.ConnectAsync(IPAddress.Loopback, port);
                }
                // Asking again after the server is ready returns the same port.
                Assert.Equal(port, await Within(service.WaitUntilConnectionServerReady()));

                service.KillConnectionServer();
                // Polls up to 100 times at 100 ms, about 10 seconds, for the process to be seen as
                // gone.
                for (int i = 0; i < 100 && service.IsConnectionServerRunning; i++)
                {
                    await Task.Delay(100);
                }
                Assert.False(service.IsConnectionServerRunning);
            }
            finally
            {
                // Kills any leftover LDConnectionServer started from this path, matched by full
                // file name so other processes with that name are left alone. The ?. skips
                // processes whose MainModule is null.
                foreach (var process in Process.GetProcessesByName("LDConnectionServer")
                    .Where(p => p.MainModule?.FileName == StandInPrograms.ConnectionServer))
                {
                    process.Kill();
                }
            }
        }
    }
}
