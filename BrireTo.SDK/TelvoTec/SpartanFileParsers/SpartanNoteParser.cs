/*
 * Reads the note section of a Spartan data file. Parse seeks to the manifest entry, checks for a
 * "NOTE" start header, then reads consecutive blocks, each made of a header, a body and a footer
 * carrying a CRC-16. Bodies whose CRC and start/end tags match are decoded as UTF-8, cleaned and
 * appended to the record's notes. A bad block sets the note error flag and reading goes on, except
 * for a length out of range, which ends the loop.
 */
using System;
using System.IO;
using System.Text;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Helper;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.TelvoTec.Common.Helper;
using BrireTo.SDK.TelvoTec.Utilities;

namespace BrireTo.SDK.TelvoTec.SpartanFileParsers
{
    [FileVersion(Version = SpartanFileBlockVersion.TimeHist1)]
    [FileSection(Section = SpartanFileBlock.Note)]
    public class SpartanNoteParser : SpartanRecordParser
    {
        public override (ParseResult, ParseError) Parse(Stream source, SpartanFileBlockVersion blockVersion,
            ManifestEntrySpartan_t manifestEntry, ISpartanRecord record)
        {
            var result = ParseResult.Success;
            var error = ParseError.None;
            
            // If the record is not a SpartanRecord or the entry is empty, nothing is read and
            // success is returned.
            if (record is SpartanRecord dataRec && manifestEntry.length > 0)
            {
                source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
                var filePos = (int) source.Position;
                var header = source.ReadStruct<FileInfoHeaderSpartan_t>();
                if (header.name.StartsWith("NOTE") && header.tag == (int) BlockTagSpartan.Start)
                {
                    // The end is measured from the section header's start, so the entry length
                    // includes that header; for example, offset 1000 and length 200 stop reading
                    // at 1200 or at the end of the stream.
                    var entryEnd = (long) filePos + manifestEntry.length;
                    while (source.Position < entryEnd && source.Position < source.Length)
                    {
                        var block = source.ReadStruct<BlockHeaderSpartan_t>();

                        var (isValid, reason) = VerifyBlockHeader(block, record, BlockTagSpartan.Notes);
                        if (isValid)
                        {
                            var remaining = entryEnd - source.Position;
                            // The length is checked before allocating, because a negative or
                            // oversized length cannot be read; the loop stops since later block
                            // positions can no longer be located.
                            if (block.length < 0 || block.length > remaining)
                            {
                                result = ParseResult.ParseError;
                                error |= ParseError.Note;
                                break;
                            }

                            var body = new byte[block.length];
                            source.Read(body, 0, block.length);

                            var footer = source.ReadStruct<BlockFooterSpartan_t>();
                            // The CRC is seeded with 0 and covers only the body; both tags must
                            // also match before a note is kept.
                            if (Crc.Crc16(0, body) == footer.crc && block.starttag == (int) BlockTagSpartan.Start && footer.endtag == (int) BlockTagSpartan.End)
                            {
                                var note = Encoding.UTF8.GetString(body);
                                // Strips NUL padding and turns literal backslash-r and backslash-n
                                // sequences into real line breaks.
                                note = note.Replace("\0", "")
                                    .Replace("\\r", "\r")
                                    .Replace("\\n", "\n")
                                    .Trim();
                                dataRec.Notes.Add(note);
                            }
                            else
                            {
                                result = ParseResult.ParseError;
                                error |= ParseError.Note;
                            }
                        }
                        else
                        {
                            // Reading continues with the next block after an invalid header is
                            // recorded.
                            record.Issues.Add(reason);
                            result = ParseResult.ParseError;
                            error |= ParseError.Note;
                        }
                    }
                }
            }

            // Once any block fails, the result stays ParseError, and error flags are ORed
            // together.
            return (result, error);
        }
    }
}
