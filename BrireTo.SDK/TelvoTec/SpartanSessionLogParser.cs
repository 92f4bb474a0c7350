/*
 * Holds two section parsers for Spartan files. The session log parser reads a single header,
 * payload and footer block whose payload size comes from the manifest length minus fixed header
 * and footer sizes. If the CRC or the tags fail, it rereads the payload up to the section end,
 * then deserializes entries from memory until none are left. The sound record parser loops over
 * consecutive SREC sections and keeps each SoundRecords list position aligned with the number in
 * the section name by inserting nulls for gaps. It wraps each payload in a SubStream and calls
 * PanicInTheParser to reposition after a damaged block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.TelvoTec.Utilities;
using System.IO;
using BrireTo.SDK.TelvoTec.SpartanFileParsers;

namespace BrireTo.SDK.TelvoTec
{
    /// <summary>
    /// SpartanSessionLogParserV1
    /// a session log parser that wil parse the v1 sesion log
    /// </summary>
    [FileVersion(Version = SpartanFileBlockVersion.TimeHist1)]
    [FileSection(Section = SpartanFileBlock.SessionLog)]
    public class SpartanSessionLogParserV1 : SpartanRecordParser
    {
        /// <summary>
        /// Parse the session log block of the OM7 file
        /// </summary>
        /// <param name="source">Input stream to read from for parsing</param>
        /// <param name="manifestEntry">Data about size and location of data section header in the input stream</param>
        /// <param name="record">The machine state data object to fill with session log data</param>
        /// <returns>Returns the parse result and the parse error flags.</returns>
        public override (ParseResult, ParseError) Parse(Stream source, SpartanFileBlockVersion blockVersion, ManifestEntrySpartan_t manifestEntry, ISpartanRecord record)
        {
            // The result starts as Success, so a zero-length manifest entry returns Success
            // without touching the record.
            var result = ParseResult.Success;
            var parseError = ParseError.None;
            if (manifestEntry.length > 0)
            {
                source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);

                // Verify FileHeader
                FileInfoHeaderSpartan_t fileHeader = source.ReadStruct<FileInfoHeaderSpartan_t>();

                int sessionLogTag = 730000009;
                int sessionLogFooterTag = -729999991;

                // Both the SLOG name prefix and the session log tag must match; otherwise the
                // result is BadFileHeader and nothing is read.
                if (fileHeader.name.StartsWith("SLOG") && fileHeader.tag == sessionLogTag)
                {
                    // Any existing SessionLog list is replaced, so entries from an earlier parse
                    // are discarded.
                    record.SessionLog = new List<SessionLogEntry_t>();

                    BlockHeaderSpartan_t blockHeader;

                    // Parse block header

                    blockHeader = StreamExtensions.ReadStruct<BlockHeaderSpartan_t>(source);

                    var (success, message) = VerifyBlockHeader(blockHeader, record, BlockTagSpartan.SessionLog);

                    if (success)
                    {
                        // The payload size is the section length minus the file header, block
                        // header and footer sizes. For example, a 500-byte section with sizes of
                        // 40, 24 and 12 gives 424 bytes of data.
                        var data = new byte[manifestEntry.length - FileHeaderSize - BlockHeaderSize - BlockFooterSize];
                        source.Read(data, 0, data.Length);

                        var blockFooter = source.ReadStruct<BlockFooterSpartan_t>();

                        // The fallback runs if any one of the CRC, the start tag or the end tag
                        // fails to match.
                        if (Crc.Crc16(0, data) != blockFooter.crc || blockHeader.starttag != sessionLogTag || blockFooter.endtag != sessionLogFooterTag)
                        {
                            // Compensate for LogProgress blocks containing records without headers or footers.
                            source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
                            data = new byte[manifestEntry.length - FileHeaderSize - BlockHeaderSize];
                            // The stream goes back to the section start and then skips both
                            // headers, so the reread data covers everything up to the section end,
                            // including the bytes that were read as the footer.
                            source.Seek(FileHeaderSize + BlockHeaderSize, SeekOrigin.Current);
                            source.Read(data, 0, data.Length);
                        }

                        // The loop ends only once the deserialized entries have used up the whole
                        // buffer.
                        MemoryStream buffer = new MemoryStream(data);
                        while (buffer.Position < buffer.Length)
                        {
                            record.SessionLog.Add(SessionLogEntry_t.Deserialize(buffer));
                        }
                    }
                    else
                    {
                        // If the header fails verification, SessionLog stays an empty list and the
                        // payload is not read.
                        record.Issues.Add(message);
                        result = ParseResult.ParseError;
                        parseError = ParseError.SessionLog;
                    }
                }
                else
                {
                    result = ParseResult.BadFileHeader;
                    parseError = ParseError.SessionLog;
                }
            }
            return (result, parseError);
        }
    }

    /// <summary>
    /// SpartanSoundRecordParserV1
    /// a sound record parser that will parse the v1 sound records
    /// </summary>
    [FileVersion(Version = SpartanFileBlockVersion.TimeHist1)]
    [FileSection(Section = SpartanFileBlock.SoundRecords)]
    public class SpartanSoundRecordParserV1 : SpartanRecordParser
    {

        private readonly string[] _splitTokens = new[] { "SREC", "."};
        /// <summary>
        /// This captures the decimal digits that directly follow "SREC", ignoring case; for
        /// example, "SREC3.wav" gives 3.
        /// </summary>
        private readonly Regex _srecNumPattern = new Regex(@"SREC(\d+)\D*", RegexOptions.IgnoreCase);

        /// <summary>
        /// Parse the sound records block of the input stream
        /// </summary>
        /// <param name="source">Input stream to scan for parsing records</param>
        /// <param name="manifestEntry">Data about size and location of data section header in the input stream</param>
        /// <param name="record">The machine state data object to fill with data</param>
        /// <returns>Returns the parse result and the parse error flags.</returns>
        public override (ParseResult, ParseError) Parse(Stream source, SpartanFileBlockVersion blockVersion, ManifestEntrySpartan_t manifestEntry, ISpartanRecord record)
        {
            // The result stays NoResult until the first good record makes it Success; any failure
            // later sets ParseError.
            ParseResult result = ParseResult.NoResult;
            ParseError parseError = ParseError.None;

            if (manifestEntry.length > 0)
            {
                // This tracks the number of the last record placed, so missing numbers can be
                // padded.
                int soundRecIdx = 0;
                source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);

                FileInfoHeaderSpartan_t fileHeader;

                // Parse file header
                fileHeader = source.ReadStruct<FileInfoHeaderSpartan_t>();
                // Sound sections are expected back to back, and the loop stops at the first
                // following header that is not an SREC section with the sound tag.
                while (fileHeader.name.StartsWith("SREC") && fileHeader.tag == 730000008)
                {
                    Match match = _srecNumPattern.Match(fileHeader.name);
                    if (match.Success && match.Groups.Count > 1 && Int32.TryParse(match.Groups[1].Value, out int idxMatch))
                    {
                        // Nulls are added so that list positions match the record numbers. For
                        // example, with soundRecIdx 1 and the name SREC4, two nulls are added (for
                        // 2 and 3) before record 4 is appended.
                        while (idxMatch > soundRecIdx + 1)
                        {
                            record.SoundRecords.Add(null);
                            soundRecIdx++;
                        }
                    }
                    else
                    {
                        // If the number cannot be read, the index resets to zero, so padding for
                        // the next numbered record counts from zero again.
                        idxMatch = 0;
                    }

                    soundRecIdx = idxMatch;

                    var blockHeader = source.ReadStruct<BlockHeaderSpartan_t>();

                    var (success, message) = VerifyBlockHeader(blockHeader, record, BlockTagSpartan.SoundRecords);

                    if (success)
                    {
                        long start = source.Position;
                        long boundedLength = (long)blockHeader.length;

                        // The record is built on a SubStream covering the payload range of source,
                        // and the source is then moved to the footer that follows.
                        SubStream soundRecStream = new SubStream(source, start, boundedLength);

                        source.Seek(start + boundedLength, SeekOrigin.Begin);

                        var footer = source.ReadStruct<BlockFooterSpartan_t>();

                        // Only the footer end tag is checked here; no CRC is computed for sound
                        // payloads.
                        if (footer.endtag == -729999992)
                        {
                            record.SoundRecords.Add(new SpartanSoundRecord(soundRecStream));

                            if (result == ParseResult.NoResult)
                            {
                                result = ParseResult.Success;
                            }
                        }
                        else
                        {
                            // PanicInTheParser gets the current position and may update
                            // manifestEntry by reference; when it returns true, the stream goes to
                            // that start offset before the next header read. The null below keeps
                            // a slot for this record number.
                            if (PanicInTheParser((int)source.Position, SpartanFileBlock.SoundRecords, source, ref manifestEntry))
                            {
                                source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
                            }

                            result = ParseResult.ParseError;
                            parseError = ParseError.SoundRec;
                            record.SoundRecords.Add(null);
                        }
                    }
                    else
                    {
                        // An unverified header goes through the same recovery, with a null
                        // placeholder so later numbering stays aligned.
                        record.Issues.Add(message);
                        record.SoundRecords.Add(null);

                        if (PanicInTheParser((int)source.Position, SpartanFileBlock.SoundRecords, source, ref manifestEntry))
                        {
                            source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
                        }

                        result = ParseResult.ParseError;
                        parseError = ParseError.SoundRec;
                    }

                    // The next file header is read here, and this header decides whether the loop
                    // runs again.
                    fileHeader = source.ReadStruct<FileInfoHeaderSpartan_t>();
                }
                
            }
            return (result, parseError);
        }
    }
}
