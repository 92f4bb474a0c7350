/*
 * Checks that ManualManagement gets a manual's path from the versioned files index: relative names
 * are joined onto the Docs folder, rooted names are returned as they are, and a manual with no
 * entry gives an empty string.
 */
using System.IO;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Services;
using BrireTo.SDK.LorvaDex.Utilities;
using Xunit;

namespace BrireTo.SDK.Tests.Utilities
{
    public class ManualManagementTests
    {
        [Fact]
        public void ManualPathComesFromTheVersionedFilesIndex()
        {
            using (var tmp = new TempFolder())
            {
                string rooted = Path.Combine(tmp.Root, "g4.pdf");
                // Under "Docs" each manual key holds an "fn" file name. LxT is relative and G4 is
                // a full path, and M730 is left out on purpose.
                File.WriteAllText(tmp.Paths.VersionedFileIndexPath(),
                    "{ \"Docs\": { \"LxT\": { \"fn\": \"LxT Manual.pdf\", \"rev\": \"B\" }, \"G4\": { \"fn\": \"" + rooted + "\" } } }");
                var manuals = new ManualManagement(tmp.Stores, new LogProvider(tmp.Paths, tmp.NewOptions()));

                Assert.Equal(Path.Combine(tmp.Paths.Docs(""), "LxT Manual.pdf"), manuals.GetManualFileName(ManualType.LxT));
                Assert.Equal(rooted, manuals.GetManualFileName(ManualType.G4));
                Assert.Equal("", manuals.GetManualFileName(ManualType.M730));
            }
        }
    }
}
