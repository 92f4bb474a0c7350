/*
 * Reads the notes section of a Spartan file. It seeks to the offset given by the manifest entry
 * and checks the section header's name prefix and tag. It then walks back-to-back header, payload
 * and footer blocks inside the section, checking each payload's CRC and adding it to the record's
 * Notes as cleaned UTF-8 text. A failed block marks the result as a parse error, but the loop
 * keeps going until the section end or the stream end.
 */
using System;
using System.Linq;
using System.Text;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.TelvoTec.Utilities;
using System.IO;

namespace BrireTo.SDK.TelvoTec.SpartanFileParsers
{
    /// <summary>
    /// a notes parser that will parse the v1 sesion notes
    /// </summary>
    [FileVersion(Version = SpartanFileBlockVersion.TimeHist1)]
    [FileSection(Section = SpartanFileBlock.Note)]
    public class SpartanNoteParserV1 : SpartanRecordParser
    {
        /// <summary>
        /// Parse the notes block of the OM7 file
        /// </summary>
        /// <param name="source">Input stream to read from for parsing</param>
        /// <param name="manifestEntry">Data about size and location of data section header in the input stream</param>
        /// <param name="record">The data object to fill with notes</param>
        /// <returns>Returns the parse result and the parse error flags.</returns>
        public override (ParseResult, ParseError) Parse(Stream source, SpartanFileBlockVersion blockVersion, ManifestEntrySpartan_t manifestEntry, ISpartanRecord record)
        {
            // The result starts as Success and can only be lowered, so a zero-length section or
            // one with a wrong header returns Success with no notes added.
            ParseResult result = ParseResult.Success;
            ParseError parseError = ParseError.None;

            SpartanRecord newSpartanRec = record as SpartanRecord;

            if (newSpartanRec != null && manifestEntry.length > 0)
            {
                source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
                // This is the section start, and the loop bound below is start plus
                // manifestEntry.length.
                var start = (int)source.Position;
                // Verify FileHeader
                FileInfoHeaderSpartan_t fileHeader = source.ReadStruct<FileInfoHeaderSpartan_t>();

                if (fileHeader.name.StartsWith("NOTE") && fileHeader.tag == 730000010)
                {
                    // Two bounds are checked: the end of the section and the physical end of the
                    // stream, so a stream shorter than the manifest claims still stops the loop.
                    while (source.Position < start + manifestEntry.length && source.Position < source.Length)
                    {
                        BlockHeaderSpartan_t blockHeader = StreamExtensions.ReadStruct<BlockHeaderSpartan_t>(source);

                        var (success, message) = VerifyBlockHeader(blockHeader, newSpartanRec, BlockTagSpartan.Notes);

                        if (success)
                        {
                            // A payload that would run past the section end stops all parsing. For
                            // example, with start 1000, length 200, position 1150 and block length
                            // 80, the payload would end at 1230, which is past 1200, so the loop
                            // breaks.
                            if (source.Position + blockHeader.length > start + manifestEntry.length)
                            {
                                result = ParseResult.ParseError;
                                parseError |= ParseError.Note;
                                break;
                            }

                            var data = new byte[blockHeader.length];
                            source.Read(data, 0, blockHeader.length);

                            var blockFooter = source.ReadStruct<BlockFooterSpartan_t>();

                            // Three checks must all pass: the CRC over the payload matches the
                            // footer, the header start tag is the notes tag, and the footer end
                            // tag matches. If any fails, this note is dropped and the loop moves
                            // on to the next block.
                            if (Crc.Crc16(0, data) == blockFooter.crc && blockHeader.starttag == 730000010 && blockFooter.endtag == -729999990) 
                            {
                                var note = Encoding.UTF8.GetString(data);

                                // NUL padding is removed, literal backslash-r and backslash-n
                                // sequences become real CR and LF characters, and the text is
                                // trimmed.
                                note = note.Replace("\0", "").Replace(@"\r", "\r").Replace(@"\n", "\n").Trim();
                                newSpartanRec.Notes.Add(note);
                            }
                            else
                            {
                                result = ParseResult.ParseError;
                                parseError |= ParseError.Note;
                            }
                        }
                        else
                        {
                            // The verification message is logged, and the next pass reads a header
                            // from wherever the stream now is.
                            record.Issues.Add(message);
                            result = ParseResult.ParseError;
                            parseError |= ParseError.Note;
                        }
                    }
                }
            }

            return (result, parseError);
        }
    }
}
