/*
 * Extracts a zip archive into a folder and returns the paths of the files written. Extraction runs
 * on a thread-pool task. Exceptions from either level are turned into a string that is then
 * discarded, so the caller receives the list built up to the failure, possibly empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Extension;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    public static class ZipUtil
    {
        public static async Task<IList<string>> ExpandZipAsync(string filePath)
        {
            // The default folder lives under the temp path, named from the 12-hour clock with a
            // trailing backslash; 02:15:07 gives T021507.
            var extractPath = Path.Combine(Path.GetTempPath(), $"T{DateTime.Now:hhmmss}{@"\"}");
            return await ExpandZippedFileAsync(filePath, extractPath).ConfigureAwait(false);
        }

        public static async Task<IList<string>> ExpandZipAsync(string filePath, string extractPath)
        {
            return await ExpandZippedFileAsync(filePath, extractPath).ConfigureAwait(false);
        }

        private static async Task<IList<string>> ExpandZippedFileAsync(string filePath, string extractPath)
        {
            IList<string> result = new List<string>();

            try
            {
                Directory.CreateDirectory(extractPath);
                await Task.Run(() =>
                {
                    try
                    {
                        // The full base path is given a trailing separator so the prefix check
                        // cannot match a sibling folder, such as "out2" when the base is "out".
                        var basePath = Path.GetFullPath(extractPath);
                        if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal) &&
                            !basePath.EndsWith(Path.AltDirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                        {
                            basePath += Path.DirectorySeparatorChar;
                        }

                        using (var archive = ZipFile.OpenRead(filePath))
                        {
                            foreach (var entry in archive.Entries)
                            {
                                // Directory entries have an empty Name and are skipped. Their
                                // folders are created as files need them.
                                if (string.IsNullOrEmpty(entry.Name))
                                    continue;

                                var sPath = Path.Combine(extractPath, entry.FullName);
                                // Entries that resolve outside the extraction folder, such as
                                // "../x", are skipped.
                                if (!Path.GetFullPath(sPath).StartsWith(basePath, StringComparison.Ordinal))
                                    continue;
                                var sDir = Path.GetDirectoryName(sPath);
                                if (!string.IsNullOrEmpty(sDir))
                                    Directory.CreateDirectory(sDir);
                                // Existing files at the target path are overwritten.
                                entry.ExtractToFile(sPath, true);
                                result.Add(sPath);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // The message string is built and dropped. Files already extracted stay in
                        // the result.
                        e.ToFullExceptionString();
                    }

                    return;
                });
            }
            catch(Exception e)
            {
                e.ToFullExceptionString();
            }

            return result;
        }
    }
}
