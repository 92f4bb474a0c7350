/*
 * Reads the session-log section of a Spartan file into record.SessionLog. It seeks to the manifest
 * entry's start offset and checks the file header's tag and its "SLOG" name. It then checks the
 * block header and the payload size, reads the payload, and deserializes SessionLogEntry_t items
 * until the payload is used up. A zero-length entry returns Success and leaves the record
 * untouched. A header that is not recognised returns BadFileHeader, and an invalid block returns
 * ParseError and adds an issue to the record.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LDStrings.Properties;
using BrireTo.SDK.TelvoTec.Utilities;

namespace BrireTo.SDK.TelvoTec.SpartanFileParsers
{
    [FileVersion(Version = SpartanFileBlockVersion.TimeHist1)]
    [FileSection(Section = SpartanFileBlock.SessionLog)]
    public class SpartanSessionLogParser : SpartanRecordParser
    {
        public override (ParseResult, ParseError) Parse(Stream source, SpartanFileBlockVersion blockVersion, ManifestEntrySpartan_t manifestEntry, ISpartanRecord record)
        {
            // The result starts as Success, so an entry with length 0 skips all parsing and still
            // reports Success.
            var result = ParseResult.Success;
            var error = ParseError.None;

            if (manifestEntry.length > 0)
            {
                source.Position = (long) manifestEntry.startOffset;
                var start = source.Position;
                var blockStartTag = GetBlockStartTag(BlockTagSpartan.SessionLog);
                var blockEndTag = GetBlockEndTag(BlockTagSpartan.SessionLog);

                var fileHeader = source.ReadStruct<FileInfoHeaderSpartan_t>();
                if (fileHeader.tag == blockStartTag && fileHeader.name.StartsWith("SLOG"))
                {
                    // The list is replaced only after the file header is recognised, so a
                    // BadFileHeader outcome leaves any earlier SessionLog value in place.
                    record.SessionLog = new List<SessionLogEntry_t>();
                    var blockHeader = source.ReadStruct<BlockHeaderSpartan_t>();
                    var (blockHeaderValid, issue) = VerifyBlockHeader(blockHeader, record, BlockTagSpartan.SessionLog);
                    // The payload size is the entry length minus the file header, block header and
                    // footer sizes. For example, if those three sizes totalled 40 bytes, an entry
                    // of length 240 would give 200 payload bytes.
                    var count = manifestEntry.length - SpartanRecordParser.FileHeaderSize - SpartanRecordParser.BlockHeaderSize - SpartanRecordParser.BlockFooterSize;
                    // This rejects a negative count, which means the entry is too short for its
                    // own framing, and a count larger than the bytes left in the stream, before
                    // anything is allocated.
                    if (blockHeaderValid && (count < 0 || count > source.Length - source.Position))
                    {
                        blockHeaderValid = false;
                        issue = string.Format(Resources.GIDS_ERROR_IN_SECTION, BlockTagSpartan.SessionLog.GetLocalizedDisplayString());
                    }
                    if (blockHeaderValid)
                    {
                        var fileData = new byte[count];
                        source.Read(fileData, 0, fileData.Length);

                        var blockFooter = source.ReadStruct<BlockFooterSpartan_t>();

                        // The payload's CRC-16, seeded with 0, is compared with the footer's
                        // stored crc. Both tags must also match.
                        var str = Crc.Crc16(0, fileData);
                        if (str != blockFooter.crc || blockHeader.starttag != blockStartTag || blockFooter.endtag != blockEndTag)
                        {
                            
                            // On a checksum or tag mismatch, the data is read again from the entry
                            // start, past both headers. This time the footer size is not
                            // subtracted, and the bytes are parsed anyway.
                            source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
                            fileData = new byte[manifestEntry.length - SpartanRecordParser.FileHeaderSize - SpartanRecordParser.BlockHeaderSize];
                            source.Seek(SpartanRecordParser.FileHeaderSize + SpartanRecordParser.BlockHeaderSize, SeekOrigin.Current);
                            source.Read(fileData, 0, fileData.Length);
                        }
                        
                        var memStream = new MemoryStream(fileData);

                        // Entries are read back to back until the buffer is used up. Each
                        // Deserialize call must advance the position, or this loop would not end.
                        while (memStream.Position < memStream.Length)
                        {
                            record.SessionLog.Add(SessionLogEntry_t.Deserialize(memStream));
                        }
                    }
                    else
                    {
                        record.Issues.Add(issue);
                        result = ParseResult.ParseError;
                        error = ParseError.SessionLog;
                    }

                }
                else
                {
                    result = ParseResult.BadFileHeader;
                    error = ParseError.SessionLog; 
                }
            }
            return (result, error);
        }
    }
}
