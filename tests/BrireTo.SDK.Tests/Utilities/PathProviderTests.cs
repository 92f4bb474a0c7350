/*
 * Checks that PathProvider builds its paths under the program-data and documents folders it was
 * given and creates the folders as it hands them out. It also checks that Firmware with a pattern
 * picks the newest matching file and falls back to the folder when nothing matches.
 */
using System;
using System.IO;
using BrireTo.SDK.LorvaDex.Legacy;
using Xunit;

namespace BrireTo.SDK.Tests.Utilities
{
    public class PathProviderTests
    {
        [Fact]
        public void FoldersAreCreatedUnderTheGivenFolders()
        {
            using (var tmp = new TempFolder())
            {
                // TempFolder builds its PathProvider with Root/app as program data and Root/docs
                // as documents.
                string app = Path.Combine(tmp.Root, "app");
                Assert.Equal(Path.Combine(app, "Misc", "Options.json"), tmp.Paths.OptionsFilePath());
                // HVM200 maps to the HVM folder, and true adds the "pref" subfolder.
                Assert.Equal(Path.Combine(app, "Settings", "HVM", "pref"), tmp.Paths.GetSettingsPathByMeterType(MeterType.HVM200, true));
                Assert.Equal(Path.Combine(tmp.Root, "docs", "Setups", "s.json"), tmp.Paths.Setups("s.json"));
                // These folders exist only because the getters above were called.
                foreach (var dir in new[] { "Misc", "Settings/HVM/pref" })
                {
                    Assert.True(Directory.Exists(Path.Combine(app, dir)), dir);
                }
                Assert.True(Directory.Exists(Path.Combine(tmp.Root, "docs", "Setups")));
                Assert.StartsWith(Path.Combine(app, "Logs") + Path.DirectorySeparatorChar, tmp.Paths.Logs("x.txt"));

                string firmware = tmp.Paths.Firmware();
                File.WriteAllText(Path.Combine(firmware, "fw_1.bin"), "");
                File.WriteAllText(Path.Combine(firmware, "fw_2.bin"), "");
                // fw_2 is dated a day earlier, so fw_1 is the newest match.
                File.SetLastWriteTime(Path.Combine(firmware, "fw_2.bin"), DateTime.Now.AddDays(-1));
                Assert.Equal(Path.Combine(firmware, "fw_1.bin"), tmp.Paths.Firmware("fw_*.bin"));
                // With no match, the firmware folder itself is returned.
                Assert.Equal(firmware, tmp.Paths.Firmware("none_*.bin"));
            }
        }
    }
}
