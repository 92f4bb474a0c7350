/*
 * Checks that OptionsFileManager saves values to the options file on each set, so a fresh manager
 * reads them back. It also covers case-insensitive and nested section paths, deletions, change
 * notifications after a refresh, a corrupt file being set aside, and sections that are missing.
 */
using System.IO;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Utilities;
using Xunit;

namespace BrireTo.SDK.Tests.Utilities
{
    public class OptionsFileManagerTests
    {
        [Fact]
        public async Task OptionsSetReadBackAfterReloadDeletedAndChangesRaised()
        {
            using (var tmp = new TempFolder())
            {
                var options = tmp.NewOptions();
                // A slash in the section name nests: ToJson below shows Temp under Options, then
                // Units.
                options.Set("Options/Units", "Temp", 21.5);
                options.Set("Logging", LogType.GeneralLog, LogLevel.Info);
                options.SetPath("Options", "DownloadFolder", tmp.Root);

                // A second manager over the same stores sees the earlier values, so each Set has
                // already reached the file.
                var reloaded = tmp.NewOptions();
                // Neither section nor key matching depends on case: "options/UNITS" and "temp"
                // find the value stored as "Options/Units" and "Temp".
                Assert.Equal(21.5, reloaded.Get("options/UNITS", "temp", 0.0));
                Assert.Equal(LogLevel.Info, reloaded.Get("Logging", LogType.GeneralLog, LogLevel.Off));
                Assert.Equal(tmp.Root, reloaded.GetPath("Options", "DownloadFolder", ""));
                // Only the direct children of Options are listed, the Units subsection and
                // DownloadFolder, in the order they were added.
                Assert.Equal(new[] { "Units", "DownloadFolder" }, reloaded.GetListOfKeys("Options"));
                // The version comes from TempFolder, which passes itself to the environment and
                // reports "1.2.3".
                Assert.Equal("1.2.3", reloaded.OptionsFileVersion);
                Assert.Equal(21.5, (double)reloaded.ToJson()["Options"]["Units"]["Temp"]);
                Assert.False(reloaded.TryGet("Options", "Missing", out int _));
                // A manager built from an existing one plus the stores and environment reads the
                // same values.
                Assert.Equal(21.5, new OptionsFileManager(options, tmp.Stores, tmp.Env).Get("Options/Units", "Temp", 0.0));

                // The key is deleted even though its case ("TEMP") differs from how it was stored.
                reloaded.DeleteSubkeyValue("Options/Units", "TEMP");
                reloaded.DeleteAllSubkeys("Logging");
                reloaded.SetPath("Options", "ConfigFolder", tmp.Root);

                OptionChangeType? change = null;
                options.OptionsChanged += (s, c) => change = c;
                await options.RefreshOptions();
                // The first manager refreshes from the file that the reloaded one changed. The
                // flags show both a general change and a change to the ConfigFolder path.
                Assert.Equal(OptionChangeType.General | OptionChangeType.ConfigFolder, change);
                Assert.False(options.TryGet("Options/Units", "Temp", out double _));
                // DeleteAllSubkeys removed the GeneralLog level from the file, so a new manager
                // falls back to the default.
                Assert.Equal(LogLevel.Off, tmp.NewOptions().Get("Logging", LogType.GeneralLog, LogLevel.Off));
            }
        }

        [Fact]
        public void CorruptOptionsFileIsKeptAsBadOptions()
        {
            using (var tmp = new TempFolder())
            {
                string path = tmp.Paths.OptionsFilePath();
                File.WriteAllText(path, "{ \"Options\": ");

                var options = tmp.NewOptions();

                // The unreadable text is copied unchanged to BadOptions.json next to the options
                // file.
                Assert.Equal("{ \"Options\": ", File.ReadAllText(Path.Combine(Path.GetDirectoryName(path), "BadOptions.json")));
                // The default is returned for every lookup, and a later Set writes a file that a
                // new manager can read.
                Assert.Equal(5, options.Get("Options", "Any", 5));
                options.Set("Options", "Any", 6);
                Assert.Equal(6, tmp.NewOptions().Get("Options", "Any", 0));
            }
        }

        [Fact]
        public void MissingSectionGivesNoValuesAndDeletesNothing()
        {
            using (var tmp = new TempFolder())
            {
                var options = tmp.NewOptions();
                options.Set("Options", "Count", 3);

                // "Options/Sub" was never created, so lookups fail and the deletes below must
                // leave the Options section as it was.
                Assert.False(options.TryGet("Options/Sub", "Count", out int _));
                options.DeleteSubkeyValue("Options/Sub", "Count");
                options.DeleteAllSubkeys("Options/Sub");
                Assert.Equal(3, tmp.NewOptions().Get("Options", "Count", 0));
            }
        }
    }
}
