using System;
using System.IO;
using BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.SDK.TelvoTec.SpartanFileParsers
{
    public partial class SpartanRecordParser
    {
        /// <summary>
        /// Recovers from a section whose header is not where the manifest entry says: looks for
        /// the section's start tag after the failing offset, up to the end of the entry, and if
        /// found moves the entry's start there (keeping its end) and returns true. Returns false
        /// when no further start tag is in the entry, so each call either moves forward or ends.
        /// </summary>
        public bool PanicInTheParser(int panickedBlockOffset, SpartanFileBlock currentBlock, Stream inputFileStream, ref ManifestEntrySpartan_t entry)
        {
            int startTag = GetBlockStartTag(ManifestTagToBlockTag(currentBlock));
            long end = Math.Min((long)entry.startOffset + entry.length, inputFileStream.Length);
            long from = Math.Max(panickedBlockOffset, entry.startOffset + 1);
            if (from >= end)
            {
                return false;
            }

            byte[] bytes = new byte[end - from];
            inputFileStream.Seek(from, SeekOrigin.Begin);
            int read = inputFileStream.Read(bytes, 0, bytes.Length);
            for (int i = 0; i + sizeof(int) <= read; i++)
            {
                if (BitConverter.ToInt32(bytes, i) == startTag)
                {
                    int newStart = (int)(from + i);
                    entry.length -= newStart - entry.startOffset;
                    entry.startOffset = newStart;
                    return true;
                }
            }
            return false;
        }
    }
}
