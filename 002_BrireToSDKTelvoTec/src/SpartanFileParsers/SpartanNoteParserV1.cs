/*
 * Reads the notes section of a Spartan file into a SpartanRecord. It seeks to the section's
 * manifest offset, checks for a NOTE file header, then reads blocks until the section length is
 * used up. Each block is a header, a payload and a footer, and the payload becomes one note only
 * if its CRC and both tags match. Failed blocks are logged and ORed into the returned ParseError,
 * and reading goes on with the next block. An empty section, a record that is not a SpartanRecord,
 * or a header that does not match all return Success with no notes.
 */
using System.IO;
using BrireTo.SDK.LorvaDex.Base;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LDStrings.Properties;
using BrireTo.SDK.TelvoTec.Utilities;

namespace BrireTo.SDK.TelvoTec.SpartanFileParsers
{
    [FileVersion(Version = SpartanFileBlockVersion.VERSION_1)]
    [FileSection(Section = SpartanFileBlock.NOTES)]
    public class SpartanNoteParserV1 : SpartanRecordParser
    {
        /// <summary>
        /// Added to a block tag to form file header and block start tags. Footer end tags are the
        /// block tag minus this value instead.
        /// </summary>
        private const int SpartanTagBase = 730000000;

        /// <inheritdoc/>
        public override (ParseResult, ParseError) Parse(Stream source, SpartanFileBlockVersion blockVersion, ManifestEntrySpartan_t manifestEntry, ISpartanRecord record)
        {
            // Starts as Success, so only a failed block turns the result into ParseError.
            ParseResult parseResult = ParseResult.Success;
            ParseError parseError = ParseError.NONE;

            if (!(record is SpartanRecord spartanRecord))
            {
                return (parseResult, parseError);
            }
                       
            if (manifestEntry.length > 0)
            {
                source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
                // Blocks are read while the position stays below this start plus the manifest
                // length.
                int absoluteStartPosition = (int)source.Position;

                FileInfoHeaderSpartan_t fileHeader = source.ReadStruct<FileInfoHeaderSpartan_t>();
                if ((fileHeader.name != null) && fileHeader.name.StartsWith("NOTE") && (fileHeader.tag == SpartanTagBase + (int)BlockTagSpartan.X9_NOTE))
                {
                    // The file header has already been read here, so the first block header
                    // follows it directly.
                    while (source.Position < (absoluteStartPosition + manifestEntry.length))
                    {
                        // Each of the sections should start with the block header.
                        BlockHeaderSpartan_t blockHeader = source.ReadStruct<BlockHeaderSpartan_t>();

                        // Verify Block Header
                        var (blockHeaderVerified, error) = VerifyBlockHeader(blockHeader, spartanRecord, BlockTagSpartan.X9_NOTE);
                        if (blockHeaderVerified)
                        {
                            // Copy the data out of the buffer
                            byte[] data = new byte[blockHeader.length];
                            // The payload size comes from the block header, so the footer is read
                            // immediately after the payload.
                            source.Read(data, 0, blockHeader.length);

                            // Read block footer
                            BlockFooterSpartan_t blockFooter = source.ReadStruct<BlockFooterSpartan_t>();

                            // CRC check the block
                            if ((Crc.Crc16(0, data) == blockFooter.crc) && (blockHeader.starttag == SpartanTagBase + (int)BlockTagSpartan.X9_NOTE) && (blockFooter.endtag == (int)BlockTagSpartan.X9_NOTE - SpartanTagBase))
                            {
                                string note = System.Text.Encoding.UTF8.GetString(data);

                                // Drops NUL padding and turns the two-character sequences
                                // backslash-r and backslash-n into real CR and LF before trimming,
                                // so one block yields one cleaned note.
                                note = note.Replace("\0", "").Replace("\\r", "\r").Replace("\\n", "\n").Trim();
                                spartanRecord.Notes.Add(note);
                            }
                            else
                            {
                                parseResult = ParseResult.ParseError;
                                // ORed so any flags already set are kept.
                                parseError |= ParseError.NOTES;
                            }
                        }
                        else
                        {
                            record.Issues.Add(error);
                            parseResult = ParseResult.ParseError;
                            parseError |= ParseError.NOTES;
                        }
                    }
                }
            }

            return (parseResult, parseError);
        }
    }
}
