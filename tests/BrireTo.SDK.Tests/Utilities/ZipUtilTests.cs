/*
 * Checks that expanding a zip archive writes only entries that land inside the target folder and
 * returns their paths in archive order, and that a missing archive yields an empty list; the whole
 * temp folder is removed afterwards.
 */
using System;
using System.IO;
using System.IO.Compression;
using BrireTo.SDK.LorvaDex.Utilities;
using Xunit;

namespace BrireTo.SDK.Tests.Utilities
{
    public class ZipUtilTests
    {
        [Fact]
        public async System.Threading.Tasks.Task EntryClimbingOutOfTheFolderIsSkipped()
        {
            string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            string zip = Path.Combine(root, "a.zip");
            string target = Path.Combine(root, "out");
            try
            {
                Directory.CreateDirectory(root);
                using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
                {
                    // Covers a plain file, a nested file, an entry whose path climbs one level
                    // above the target, and a bare directory entry ending in a slash.
                    foreach (var name in new[] { "top.txt", "sub/inner.txt", "../evil.txt", "sub/" })
                    {
                        using (var w = new StreamWriter(archive.CreateEntry(name).Open()))
                        {
                            w.Write(name);
                        }
                    }
                }

                var files = await ZipUtil.ExpandZipAsync(zip, target);

                // Only the two regular files come back, in the order they were added; neither the
                // climbing entry nor the "sub/" directory entry appears.
                Assert.Equal(new[] { Path.Combine(target, "top.txt"), Path.Combine(target, "sub/inner.txt") }, files);
                Assert.Equal("sub/inner.txt", File.ReadAllText(files[1]));
                // Since target is root/out, "../evil.txt" would resolve to root/evil.txt, so its
                // absence proves the entry was not written.
                Assert.False(File.Exists(Path.Combine(root, "evil.txt")));
                // A missing archive gives an empty result instead of an exception.
                Assert.Empty(await ZipUtil.ExpandZipAsync(Path.Combine(root, "missing.zip"), target));
            }
            finally
            {
                // Recursive delete cleans up the archive and the extracted tree even when an
                // assertion fails.
                Directory.Delete(root, true);
            }
        }
    }
}
