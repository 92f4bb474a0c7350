/*
 * Checks that a LogProvider log writes only lines at or above the level set in the options, takes
 * up a per-log-type level after the options are refreshed, and deletes log files old enough to be
 * purged. Each log goes to a monthly file named after its log type.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Utilities;
using Xunit;

namespace BrireTo.SDK.Tests.Utilities
{
    public class LogProviderTests
    {
        [Fact]
        public async Task WritesLinesAtAndAboveTheSetLevelAndPurgesOldFiles()
        {
            using (var tmp = new TempFolder())
            {
                var options = tmp.NewOptions();
                // A level for the whole Logging section: Error and Warning lines pass, and Info is
                // dropped.
                options.Set("Logging", "LogLevel", LogLevel.Warning);
                string old = tmp.Paths.Logs("GeneralLog_2001-1.txt");
                File.WriteAllText(old, "old");
                // The old file's write time is set seven months back, and it is expected to be
                // gone once the log is created.
                File.SetLastWriteTime(old, DateTime.Now.AddMonths(-7));

                var log = new LogProvider(tmp.Paths, options).GetLog(LogType.GeneralLog);
                log.Write(LogLevel.Error, "error line");
                // The delegate overload is used here; its line is expected in the file.
                log.Write(LogLevel.Warning, () => "warning line");
                log.Write(LogLevel.Info, "first info");

                // A level of its own for the log type, seen through OptionsChanged.
                options.Set("Logging", LogType.GeneralLog, LogLevel.Info);
                // The refresh raises OptionsChanged, after which the GeneralLog entry (Info)
                // applies instead of the section-wide Warning.
                await options.RefreshOptions();
                log.Write(LogLevel.Info, "second info");
                // DebugLow is still below Info and must not appear.
                log.Write(LogLevel.DebugLow, "debug line");

                var now = DateTime.Now;
                // The file name uses the year and month as plain integers, so the month has no
                // leading zero.
                string text = File.ReadAllText(tmp.Paths.Logs($"GeneralLog_{now.Year}-{now.Month}.txt"));
                Assert.False(File.Exists(old));
                Assert.Contains("error line", text);
                Assert.Contains("warning line", text);
                Assert.DoesNotContain("first info", text);
                Assert.Contains("second info", text);
                Assert.DoesNotContain("debug line", text);
            }
        }
    }
}
