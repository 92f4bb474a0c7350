/*
 * Reads the note section of a Spartan record stream. It seeks to the manifest entry's offset and
 * checks for a file info header named NOTE with the note tag, then walks the blocks inside the
 * entry's length. Each block whose header, CRC and end tag check out is decoded as UTF-8 text and
 * added both to the record's Notes list and to the newline-separated GeneralInfo.Note string. A
 * failed check marks a note parse error, but the walk goes on.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.MetaData;
using BrireTo.SDK.TelvoTec.Utilities;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;
using System;
using System.Linq.Expressions;

namespace BrireTo.SDK.TelvoTec
{
    [FileVersion(Version = SpartanFileBlockVersion.TimeHist1)]
    [FileSection(Section = SpartanFileBlock.Note)]
    [ComVisible(true)]
    public class SpartanNoteParserV1 : SpartanRecordParser
    {
        /// <summary>
        /// Both the file info header and every note block header must carry this start tag, and
        /// every block must end with NoteEndTag.
        /// </summary>
        private const int NoteTag = 730000010;
        private const int NoteEndTag = -729999990;

        public override (ParseResult result, ParseError parseError) Parse(Stream source, SpartanFileBlockVersion blockVersion, ManifestEntrySpartan_t manifestEntry, ISpartanRecord record)
        {
            // The result stays Success when the record is not a SpartanRecord, the entry is empty
            // or no NOTE header is found, so a missing note section is not an error.
            var result = ParseResult.Success;
            var parseError = ParseError.None;

            if (record is SpartanRecord x21Record)
            {
                if (manifestEntry.length > 0)
                {
                    source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
                    // This is the entry start; the loop below stops once the entry's length has
                    // been consumed from here.
                    int saveDataStreamPosition = (int)source.Position;
                    FileInfoHeaderSpartan_t fileInfoHeader = source.ReadStruct<FileInfoHeaderSpartan_t>();
                    if (fileInfoHeader.name.StartsWith("NOTE") && fileInfoHeader.tag == NoteTag)
                    {
                        // Each pass reads one header, payload and footer. A header that fails its
                        // checks has still moved the stream past itself, so the next pass reads on
                        // from there.
                        while (source.Position < saveDataStreamPosition + manifestEntry.length)
                        {
                            BlockHeaderSpartan_t blockHeader = source.ReadStruct<BlockHeaderSpartan_t>();
                            // The length bounds keep the payload buffer from being negative or
                            // reaching past the end of the stream.
                            if (VerifyBlockHeader(blockHeader, x21Record, BlockTagSpartan.Notes) &&
                                blockHeader.length >= 0 && blockHeader.length <= source.Length - source.Position)
                            {
                                byte[] cryptoBlock = new byte[blockHeader.length];
                                source.Read(cryptoBlock, 0, blockHeader.length);
                                BlockFooterSpartan_t blockFooter = source.ReadStruct<BlockFooterSpartan_t>();
                                // A CRC-16 seeded with 0 over the raw payload must equal the
                                // footer value, and both tags must match, before the bytes are
                                // used.
                                if (Crc.Crc16(0, cryptoBlock) == blockFooter.crc && 
                                    blockHeader.starttag == NoteTag &&
                                    blockFooter.endtag == NoteEndTag)
                                {
                                    string note = Encoding.UTF8.GetString(cryptoBlock);
                                    // NUL padding becomes spaces, and the two-character sequences
                                    // backslash-r and backslash-n become real carriage returns and
                                    // line feeds.
                                    note = note.Replace('\0', ' ');
                                    note = note.Replace("\\r", "\r");
                                    note = note.Replace("\\n", "\n");

                                    x21Record.Notes.Add(note);

                                    // Each note is followed by a newline; the null test only
                                    // decides whether the first note starts the string.
                                    if (x21Record.MetaRec.GeneralBlock.GeneralInfo.Note != null)
                                    {
                                        x21Record.MetaRec.GeneralBlock.GeneralInfo.Note += note + Environment.NewLine;
                                    }
                                    else
                                    {
                                        x21Record.MetaRec.GeneralBlock.GeneralInfo.Note = note + Environment.NewLine;
                                    }
                                }
                                else
                                {
                                    // The note flag is OR-ed in, so flags already set in
                                    // parseError remain.
                                    result = ParseResult.ParseError;
                                    parseError |= ParseError.Note;
                                }
                            }
                            else
                            {
                                result = ParseResult.ParseError;
                                parseError |= ParseError.Note;
                            }
                        }
                    }// end looking for NOTE
                }
            }
            return (result, parseError);
        }

    }
}
