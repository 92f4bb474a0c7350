/*
 * Reads the measurement-history section of a Spartan file, located by a manifest entry, and adds
 * one SpartanInterval to the supplied record for each record in the section that passes its
 * checks. Parse first checks the tag in the section's file info header. It then peeks at the first
 * record header to bound how many records can fit, and walks the records, passing each nested Ln,
 * OBA or any-data block to a private helper. Parse and the helpers share _measHistRec: the helpers
 * fill it block by block, and Parse completes it with the record footer before converting it.
 * Problems are kept both as ParseError flags and as messages in record.Issues.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.TelvoTec.Utilities;
using Path = System.IO.Path;


namespace BrireTo.SDK.TelvoTec.SpartanFileParsers
{
    [FileSection(Section = SpartanFileBlock.MeasHist)]
    [FileVersion(Version = SpartanFileBlockVersion.TimeHist3)]
    [FileVersion(Version = SpartanFileBlockVersion.TimeHist4)]

    public class SpartanMeasHistParser : SpartanRecordParser
    {
        /// <summary>
        /// Holds the record being assembled. Each helper sets only the fields of the block it read.
        /// Parse therefore replaces this struct before the next record, so data from one record
        /// cannot carry over into the next.
        /// </summary>
        private MeasHistSpartan_t _measHistRec;

        /// <summary>
        /// When the manifest entry length is zero or negative, the stream is left untouched and the
        /// method returns NoResult with ParseError.None.
        /// </summary>
        public override (ParseResult, ParseError) Parse(Stream source, SpartanFileBlockVersion blockVersion,
            ManifestEntrySpartan_t manifestEntry, ISpartanRecord record)
        {
            var result = ParseResult.NoResult;
            var parseError = ParseError.None;

            if (manifestEntry.length > 0)
            {
                source.Position = manifestEntry.startOffset;
                var pos = source.Position;

                // Absolute stream offset one past the end of the section; both read loops stop at
                // it.
                var endOfRecord = pos + manifestEntry.length;
                var startTag = GetBlockStartTag(BlockTagSpartan.MeasHistData);
                var endTag = GetBlockEndTag(BlockTagSpartan.MeasHistData);

                var fileInfo = source.ReadStruct<FileInfoHeaderSpartan_t>();

                var isDataExpected = fileInfo.tag == startTag;

                if (isDataExpected)
                {
                    _measHistRec = new MeasHistSpartan_t();
                    // One scratch buffer, sized to the whole assembled struct, is reused for every
                    // header, payload and footer read. Because of that, the helpers refuse any
                    // block that is longer than this buffer.
                    var bytes = new byte[Marshal.SizeOf(_measHistRec)];

                    // Bytes left for records after the section's file info header.
                    int totDataBytes = manifestEntry.length - FileHeaderSize;

                    pos = source.Position; // Save position so we can jump back to it

                    // Get an example of a time hist record in order to determine number of records we will need to read in
                    source.Read(bytes, 0, BlockHeaderSize);
                    var header = bytes.ByteArrayToStruct<BlockHeaderSpartan_t>();
                    // The peek only sizes the loop; the first record is read again below.
                    source.Position = pos; // Jump back to saved position

                    // This assumes every record is as long as the first one. Example: a first
                    // length of 100, a 12-byte header and an 8-byte footer give 120 bytes, so 600
                    // data bytes allow at most 5 records.
                    var minRecSize = header.length + BlockHeaderSize + BlockFooterSize;
                    // If the first length is negative or larger than the data, maxRecords is 0 and
                    // the loop below never runs.
                    var maxRecords = header.length >= 0 && header.length <= totDataBytes
                        ? totDataBytes / minRecSize
                        : 0;

                    int intervalCount = 0;

                    // The loop stops when a minimal record no longer fits before the section end,
                    // or when maxRecords intervals have been added. intervalCount grows only for
                    // records that pass every check.
                    while (source.Position + minRecSize <= endOfRecord && intervalCount < maxRecords)
                    {
                        if (source.Read(bytes, 0, BlockHeaderSize) < BlockHeaderSize)
                        {
                            break;
                        }
                        header = bytes.ByteArrayToStruct<BlockHeaderSpartan_t>();

                        var (item1, message) =
                            VerifyBlockHeader(record, header, BlockTagSpartan.MeasHistData, 1,
                                SpartanConstants.MeasHistVersionV2, VerCompare.GreaterOrEqual);
                        // A failed record-header check skips that record's blocks. It is reported
                        // in the else branch as an issue, with the MeasAnyData flag set.
                        if (item1)
                        {
                            _measHistRec.measRecordHeader = header;
                            // This is the absolute end of this record's payload. A negative length
                            // is treated as empty, so the inner loop does not run.
                            long maxDataCount = source.Position + Math.Max(header.length, 0);
                            int subRecCount = 0;

                            // The loop stops at the payload end or the section end, whichever
                            // comes first. subRecCount counts nested blocks that failed or were
                            // cut short.
                            while (source.Position < Math.Min(maxDataCount, endOfRecord))
                            {
                                if (source.Read(bytes, 0, BlockHeaderSize) < BlockHeaderSize)
                                {
                                    // A truncated nested header counts as a failure, so the
                                    // interval is not added.
                                    subRecCount++;
                                    break;
                                }
                                header = bytes.ByteArrayToStruct<BlockHeaderSpartan_t>();

                                var tag = GetBlockTagFromStartTag(header.starttag);
                                bool isParsed;

                                switch (tag)
                                {
                                    case BlockTagSpartan.Ln:
                                        isParsed = ParseMeasHistLnData(source, record, bytes, header);
                                        if (!isParsed)
                                        {
                                            parseError |= ParseError.RecLnData;
                                        }

                                        break;

                                    case BlockTagSpartan.OBA:
                                        isParsed = ParseMeasHistObaData(source, record, bytes, header);
                                        if (!isParsed)
                                        {
                                            parseError |= ParseError.RecObaData;
                                        }

                                        break;

                                    default:
                                        if (tag == BlockTagSpartan.MeasHistAnyData)
                                        {
                                            isParsed = ParseMeasHistAnyData(source, record, bytes, header);
                                            if (!isParsed)
                                            {
                                                parseError |= ParseError.MeasAnyData;
                                            }
                                        }
                                        else
                                        {
                                            // Any other tag counts as a failure, but no error flag
                                            // is set and its payload is not read.
                                            isParsed = false;
                                        }

                                        break;
                                }

                                if (!isParsed)
                                {
                                    subRecCount++;
                                }
                            }

                            // Verify Footer
                            long offset = maxDataCount - source.Position;
                            // The stream moves to the declared payload end before the footer is
                            // read, so the footer position does not depend on how many bytes the
                            // nested blocks consumed. The offset is negative if they read past
                            // that end.
                            source.Seek(offset, SeekOrigin.Current);
                            source.Read(bytes, 0, BlockFooterSize);
                            var footer = bytes.ByteArrayToStruct<BlockFooterSpartan_t>();
                            // The interval is kept only when no nested block failed and the footer
                            // has the expected end tag. Otherwise nothing is added for this record
                            // beyond flags and issues already raised.
                            if (subRecCount == 0 && footer.endtag == endTag)
                            {
                                _measHistRec.measRecordFooter = footer;
                                SpartanInterval spartanInterval = new SpartanInterval();
                                spartanInterval.AssignPropertiesFromStruct(record, _measHistRec);
                                record.Intervals.Add(spartanInterval);
                                intervalCount++;
                            }
                        }
                        else
                        {
                            record.Issues.Add(message);
                            parseError |= ParseError.MeasAnyData;
                        }

                        // The reset happens only when another record may follow, so the last
                        // assembled struct stays in the field after Parse returns.
                        if (source.Position + minRecSize <= endOfRecord && intervalCount < maxRecords)
                        {
                            _measHistRec = new MeasHistSpartan_t();
                            // Reset to read a new struct
                        }
                    }
                }

                // A tag mismatch gives NotSpartanRecord regardless of flags. A matching tag with
                // any flag set gives SpartanRecordWithIssues.
                result = !isDataExpected
                    ? ParseResult.NotSpartanRecord
                    : parseError != ParseError.None
                        ? ParseResult.SpartanRecordWithIssues
                        : ParseResult.SpartanRecord;
            }

            return (result, parseError);
        }

        /// <summary>
        /// The block header has already been read from the stream. The method checks the header,
        /// reads the payload, computes its CRC, and reads and checks the footer. A footer or CRC
        /// mismatch adds an issue and returns false, yet the data is still stored; Parse then flags
        /// it and drops the interval.
        /// </summary>
        private bool ParseMeasHistAnyData(Stream source, ISpartanRecord rec, byte[] measBytes,
            BlockHeaderSpartan_t blockHeader)
        {
            var (item1, message) = VerifyBlockHeader(rec, blockHeader, BlockTagSpartan.MeasHistAnyData, 1,
                1, VerCompare.GreaterOrEqual);
            // If the declared length does not fit measBytes (for example -1, or the buffer size
            // plus one), the method returns false without reading more or adding an issue.
            if (item1 && !IsLengthInRange(blockHeader.length, measBytes))
            {
                return false;
            }

            if (item1)
            {
                var measAnyData = new MeasAnyDataSpartan_t();

                source.Read(measBytes, 0, blockHeader.length);
                // The struct is built from the start of the buffer. Bytes beyond the payload
                // length are left over from earlier reads.
                measAnyData = measBytes.ByteArrayToStruct<MeasAnyDataSpartan_t>();

                // The CRC, seeded with 0, covers exactly the payload bytes just read;
                // VerifyBlockFooter compares it with the footer.
                var crc = Crc.Crc16(0, measBytes, 0, blockHeader.length);

                // The footer overwrites the start of the buffer, which is safe only because the
                // CRC was already taken.
                source.Read(measBytes, 0, Marshal.SizeOf(new BlockFooterSpartan_t()));

                var footer = measBytes.ByteArrayToStruct<BlockFooterSpartan_t>();

                (item1, message) = VerifyBlockFooter(rec, footer, BlockTagSpartan.MeasHistAnyData, crc);
                // item1 now holds the result of the footer check, and that is what the method
                // returns.
                if (!item1)
                {
                    rec.Issues.Add(message);
                }

                _measHistRec.measAnyDataHeader = blockHeader;
                _measHistRec.measAnyData = measAnyData;
                _measHistRec.measAnyDataFooter = footer;
            }
            else
            {
                rec.Issues.Add(message);
            }

            return item1;
        }

        /// <summary>
        /// Runs the same steps as ParseMeasHistAnyData for an Ln block and fills the Ln header,
        /// data and footer fields.
        /// </summary>
        private bool ParseMeasHistLnData(Stream source, ISpartanRecord rec, byte[] measBytes,
            BlockHeaderSpartan_t blockHeader)
        {
            var (item1, message) = VerifyBlockHeader(rec, blockHeader, BlockTagSpartan.Ln, 1,
                1, VerCompare.GreaterOrEqual);
            if (item1 && !IsLengthInRange(blockHeader.length, measBytes))
            {
                return false;
            }

            if (item1)
            {
                var measLnData = new LnDataSpartan_t();

                source.Read(measBytes, 0, blockHeader.length);
                measLnData = measBytes.ByteArrayToStruct<LnDataSpartan_t>();

                var crc = Crc.Crc16(0, measBytes, 0, blockHeader.length);

                source.Read(measBytes, 0, Marshal.SizeOf(new BlockFooterSpartan_t()));

                var footer = measBytes.ByteArrayToStruct<BlockFooterSpartan_t>();

                (item1, message) = VerifyBlockFooter(rec, footer, BlockTagSpartan.Ln, crc);
                if (!item1)
                {
                    rec.Issues.Add(message);
                }

                _measHistRec.measLnDataHeader = blockHeader;
                _measHistRec.measLnData = measLnData;
                _measHistRec.measLnDataFooter = footer;
            }
            else
            {
                rec.Issues.Add(message);
            }

            return item1;
        }

        /// <summary>
        /// Runs the same steps for an OBA block, whose payload maps to ObaData48Bins_t.
        /// </summary>
        private bool ParseMeasHistObaData(Stream source, ISpartanRecord rec, byte[] measBytes,
            BlockHeaderSpartan_t blockHeader)
        {
            var (item1, message) = VerifyBlockHeader(rec, blockHeader, BlockTagSpartan.OBA, 1,
                1, VerCompare.GreaterOrEqual);
            if (item1 && !IsLengthInRange(blockHeader.length, measBytes))
            {
                return false;
            }

            if (item1)
            {
                var measObaData = new ObaData48Bins_t();

                source.Read(measBytes, 0, blockHeader.length);
                measObaData = measBytes.ByteArrayToStruct<ObaData48Bins_t>();

                var crc = Crc.Crc16(0, measBytes, 0, blockHeader.length);

                source.Read(measBytes, 0, Marshal.SizeOf(new BlockFooterSpartan_t()));

                var footer = measBytes.ByteArrayToStruct<BlockFooterSpartan_t>();

                (item1, message) = VerifyBlockFooter(rec, footer, BlockTagSpartan.OBA, crc);
                if (!item1)
                {
                    rec.Issues.Add(message);
                }

                _measHistRec.measObaDataHeader = blockHeader;
                _measHistRec.measObaData = measObaData;
                _measHistRec.measObaDataFooter = footer;
            }
            else
            {
                rec.Issues.Add(message);
            }

            return item1;
        }

        /// <summary>
        /// Accepts lengths from 0 to buffer.Length inclusive. A negative count, or one past the
        /// buffer end, would make Stream.Read throw.
        /// </summary>
        private static bool IsLengthInRange(int length, byte[] buffer)
        {
            return length >= 0 && length <= buffer.Length;
        }
    }
}
