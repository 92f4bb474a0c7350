/*
 * Reads the measurement history section named by a manifest entry and turns each interval whose
 * components and footer check out into a SpartanInterval added to the record. Parse seeks to the
 * entry's offset, checks the section header tag, then walks the interval blocks one after another.
 * For each interval it hands the nested component blocks to ParseMeasHistLnData,
 * ParseMeasHistObaData or ParseMeasHistAnyData. Those methods read into a scratch buffer that
 * Parse owns and copy the header, payload and footer into the shared _measHistRec field. Parse
 * then builds the interval from _measHistRec and resets the field before the next interval.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Settings;
using BrireTo.SDK.LorvaDex.MetaData;
using BrireTo.SDK.TelvoTec.SpartanFileParsers;
using BrireTo.SDK.TelvoTec.Utilities;

namespace BrireTo.SDK.TelvoTec.SpartanFileParsers
{
    /// <summary>
    /// Parses the measurement history section of v3 and v4 Spartan files into intervals, one per "measHist" record.
    /// </summary>

    [FileVersion(Version = SpartanFileBlockVersion.V3)]
    [FileVersion(Version = SpartanFileBlockVersion.V4)]
    [FileSection(Section = SpartanFileBlock.MeasHist)]
    public class SpartanMeasHistParser : SpartanRecordParser
    {
        /// <summary>
        /// Holds the 32-bit "measHist" structure data
        /// </summary>
        protected MeasHistSpartan_t _measHistRec;

        /// <summary>
        /// Parses a source stream containing Spartan measurement history and other block information
        /// </summary>
        /// <param name="source">input file stream</param>
        /// <param name="blockVersion">version information from the MetaRecord</param>
        /// <param name="manifestEntry">MetaAttribute ManifestEntry_t struct containing xref to Spartan internal data</param>
        /// <param name="record">holds translated output</param>
        public override (ParseResult, ParseError) Parse(Stream source, SpartanFileBlockVersion blockVersion, ManifestEntrySpartan_t manifestEntry, ISpartanRecord record)
        {
            // parseResult stays NoResult when the manifest entry's length is zero or negative, so
            // an absent section is reported without an error flag.
            ParseResult parseResult = ParseResult.NoResult;
            ParseError parseError = ParseError.None;

            if (manifestEntry.length > 0)
            {
                // An absolute seek to the section start; streamEnd is the first byte past the
                // section and bounds both loops below.
                source.Position = manifestEntry.startOffset;
                var streamStart = source.Position;
                var streamEnd = streamStart + manifestEntry.length;
                // Both tags are derived from the section start tag value; each interval footer's
                // endtag must equal sectionEndTag before that interval is stored.
                var sectionStartTag = GetBlockStartTag(BlockTagSpartan.MEASHIST_SECTION_START);
                var sectionEndTag = GetBlockEndTag(BlockTagSpartan.MEASHIST_SECTION_START);

                var fileInfoHeaderSpartan = source.ReadStruct<FileInfoHeaderSpartan_t>();

                if (fileInfoHeaderSpartan.tag == sectionStartTag)
                {
                    _measHistRec = new MeasHistSpartan_t();

                    // The scratch buffer is sized to the whole measHist structure and reused for
                    // every header, payload and footer read; the component methods reject payloads
                    // longer than it.
                    var sizeOfMeasHist = Marshal.SizeOf(_measHistRec);
                    var measBytes = new byte[sizeOfMeasHist];
                    // The bytes left after the file info header, used only to cap the number of
                    // intervals.
                    var measRemainingLength = manifestEntry.length - FileHeaderSize;

                    // Peeks at the first interval's block header and then rewinds, so its length
                    // can size every interval while the loop still reads that header itself.
                    streamStart = source.Position;
                    source.Read(measBytes, 0, BlockHeaderSize);
                    var blockHeader = LDConvert.ByteArrayToStruct<BlockHeaderSpartan_t>(measBytes);
                    source.Position = streamStart;

                    // Every interval is assumed to span the same bytes as the first one: payload
                    // length plus block header and footer.
                    var sizeOfSpartanMeasHist = blockHeader.length + BlockHeaderSize + BlockFooterSize;
                    // Example: 500 remaining bytes and a 120-byte interval give 500 / 120 = 4 by
                    // integer division; a span of zero gives 0, and the loop never runs.
                    int maxIntervals = sizeOfSpartanMeasHist > 0 ? (measRemainingLength) / sizeOfSpartanMeasHist : 0;
                    int countIntervals = 0;

                    // The loop stops once the rest of the section can't hold another full
                    // interval, or once maxIntervals intervals are stored; countIntervals grows
                    // only for stored intervals, so rejected ones don't use up the cap.
                    while (source.Position + (sizeOfSpartanMeasHist) <= streamEnd && countIntervals < maxIntervals)
                    {
                        // layer subroutines to parse individual elements downward.
                        source.Read(measBytes, 0, BlockHeaderSize);
                        blockHeader = LDConvert.ByteArrayToStruct<BlockHeaderSpartan_t>(measBytes);

                        // The interval header must carry the MEASHIST_INTERVAL tag, a length of at
                        // least 1 and a version no higher than SpartanConstants.MeasHistVersion.
                        var (result, outcome) = VerifyBlockHeader(record, blockHeader, BlockTagSpartan.MEASHIST_INTERVAL,
                                                minLength: 1, maxVersion: SpartanConstants.MeasHistVersion);

                        if (result)
                        {

                            // Getting the various opt components for one interval ---------------------------------------------
                            _measHistRec.measRecordHeader = blockHeader;
                            // The end of the interval payload, where its footer begins; it is
                            // measured from the position just after the interval header.
                            var nextMeasHistOffset = source.Position + blockHeader.length;
                            // Despite its name, this counts components that failed or had an
                            // unrecognized tag; any nonzero value keeps the interval from being
                            // stored.
                            int measHistCount = 0;

                            // only 1 of each opt component shall exist for the "measHist" interval
                            while (source.Position < Math.Min(nextMeasHistOffset, streamEnd))
                            {
                                source.Read(measBytes, 0, BlockHeaderSize);
                                blockHeader = LDConvert.ByteArrayToStruct<BlockHeaderSpartan_t>(measBytes);
                                // Each nested header's start tag picks the handler; each
                                // recognized case reads its own payload and footer.
                                var blockTag = GetBlockTagFromStartTag(blockHeader.starttag);

                                switch (blockTag)
                                {
                                    case BlockTagSpartan.MEASHIST_LN_OPT:
                                        var lnOK = ParseMeasHistLnData(source, record, measBytes, blockHeader);
                                        // A failed component adds one to the count and ORs its own
                                        // flag into parseError, which builds up across all
                                        // intervals.
                                        measHistCount += lnOK ? 0 : 1;
                                        parseError = lnOK ? parseError : parseError | ParseError.MeasHistLnDataParseError;
                                        break;

                                    case BlockTagSpartan.MEASHIST_OBA_OPT:
                                        var obaOK = ParseMeasHistObaData(source, record, measBytes, blockHeader);
                                        measHistCount += obaOK ? 0 : 1;
                                        parseError = obaOK ? parseError : parseError | ParseError.MeasHistObaDataParseError;
                                        break;

                                    case BlockTagSpartan.MEAS_OPT:
                                        var anyOK = ParseMeasHistAnyData(source, record, measBytes, blockHeader);
                                        measHistCount += anyOK ? 0 : 1;
                                        parseError = anyOK ? parseError : parseError | ParseError.MeasHistMeasAnyDataParseError;
                                        break;

                                    // An unknown tag consumes only its header bytes and marks the
                                    // interval as not storable, without setting an error flag.
                                    default:
                                        measHistCount++;
                                        break;
                                }
                            }
                            // skip whatever optional bytes may be present but not recognized above
                            var bytesToSkip = nextMeasHistOffset - source.Position;
                            // A seek relative to the current position lands on the interval
                            // footer; if the components read past nextMeasHistOffset, the value is
                            // negative and the stream moves back to that offset.
                            source.Seek(bytesToSkip, SeekOrigin.Current);

                            // parse the "measHist" footer; if every component above was parsed, let's persist it
                            source.Read(measBytes, 0, BlockFooterSize);
                            // The footer bytes are always consumed; an interval with failed
                            // components or a mismatched endtag is dropped without any further
                            // flag.
                            var blockFooter = LDConvert.ByteArrayToStruct<BlockFooterSpartan_t>(measBytes);
                            if (measHistCount == 0 && blockFooter.endtag == sectionEndTag)
                            {
                                _measHistRec.measRecordFooter = blockFooter;

                                SpartanInterval interval = new SpartanInterval();
                                // The accumulated struct, with the header, the components and the
                                // footer, becomes the interval's properties.
                                interval.AssignPropertiesFromStruct(record, _measHistRec);
                                record.Intervals.Add(interval);
                                countIntervals++;
                            }
                        }
                        else
                        {
                            // A rejected interval header records the verifier's issue and sets
                            // MeasHistMeasAnyDataParseError; only its header bytes were consumed,
                            // so the next pass reads the following bytes as a header.
                            record.Issues.Add(outcome);
                            parseError |= ParseError.MeasHistMeasAnyDataParseError;
                        }

                        // get ready to parse next measHist record, if present, if found, zero relevant struct
                        if (source.Position + sizeOfSpartanMeasHist <= streamEnd && countIntervals < maxIntervals)
                        {
                            // The field is reset only when another interval can follow, so one
                            // interval's component fields don't carry into the next; after the
                            // last interval it keeps that interval's data.
                            _measHistRec = new MeasHistSpartan_t();
                        }
                    }
                }

                // once Meas History records have been Parsed, compute and set remaining parse outcome
                parseResult = !(fileInfoHeaderSpartan.tag == sectionStartTag) ? ParseResult.NoResult
                                 : parseError != ParseError.None ? ParseResult.BlockFail
                                 : ParseResult.Pass;
            }

            // signal which blocks were or were not found
            return (parseResult, parseError);
        }


        /// <summary>
        /// Reads the individual Optional (Data) Components of a measurement history from stream
        /// </summary>
        /// <param name="source">source stream containing layered data structure to read</param>
        /// <param name="measBytes">buffer array for stream data</param>
        /// <param name="blockHeader">block header for this data structure</param>
        bool ParseMeasHistAnyData(Stream source, ISpartanRecord rec, byte[] measBytes, BlockHeaderSpartan_t blockHeader)
        {
            // A component header must carry MEAS_OPT with a length of at least 1 and a version of
            // at most 1; on failure the issue is added and false is returned without reading the
            // payload.
            var (blockOk, blockMessage) = VerifyBlockHeader(rec, blockHeader, BlockTagSpartan.MEAS_OPT, 1, 1);
            if (blockOk)
            {
                MeasAnyDataSpartan_t measAnyData = new MeasAnyDataSpartan_t();
                var sizeOfHist = Marshal.SizeOf(measAnyData);

                var histPayloadLength = blockHeader.length;

                // A negative length, or a payload larger than the shared buffer, returns false
                // with no issue added and leaves the payload unread.
                if (histPayloadLength < 0 || histPayloadLength > measBytes.Length)
                {
                    return false;
                }

                source.Read(measBytes, 0, blockHeader.length);
                measAnyData = LDConvert.ByteArrayToStruct<MeasAnyDataSpartan_t>(measBytes);

                // The CRC16, with seed 0, covers only the payload bytes; it must be computed
                // before the footer read below overwrites the start of the same buffer.
                var computedCrc = Crc.Crc16(0, measBytes, 0, blockHeader.length);

                source.Read(measBytes, 0, BlockFooterSize);
                var blockFooter = LDConvert.ByteArrayToStruct<BlockFooterSpartan_t>(measBytes);

                (blockOk, blockMessage) = VerifyBlockFooter(rec, blockFooter, BlockTagSpartan.MEAS_OPT, computedCrc);

                // A footer mismatch adds an issue and returns false, but the component is still
                // copied into _measHistRec; Parse counts the failure, so the interval is not
                // stored.
                if (!blockOk)
                {
                    rec.Issues.Add(blockMessage);
                }

                _measHistRec.measAnyDataHeader = blockHeader;
                _measHistRec.measAnyData = measAnyData;
                _measHistRec.measAnyDataFooter = blockFooter;
            }
            else
            {
                rec.Issues.Add(blockMessage);
            }
            return blockOk;
        }

        /// <summary>
        /// Follows the same steps as ParseMeasHistAnyData for a MEASHIST_LN_OPT component and fills
        /// the Ln fields of _measHistRec.
        /// </summary>
        bool ParseMeasHistLnData(Stream source, ISpartanRecord rec, byte[] measBytes, BlockHeaderSpartan_t blockHeader)
        {
            var (blockOk, blockMessage) = VerifyBlockHeader(rec, blockHeader, BlockTagSpartan.MEASHIST_LN_OPT, 1, 1);
            if (blockOk)
            {
                LnDataSpartan_t lnData = new LnDataSpartan_t();
                var sizeOfLn = Marshal.SizeOf(lnData);

                var lnPayloadLength = blockHeader.length;

                if (lnPayloadLength < 0 || lnPayloadLength > measBytes.Length)
                {
                    return false;
                }

                source.Read(measBytes, 0, blockHeader.length);
                lnData = LDConvert.ByteArrayToStruct<LnDataSpartan_t>(measBytes);

                var computedCrc = Crc.Crc16(0, measBytes, 0, blockHeader.length);

                source.Read(measBytes, 0, BlockFooterSize);
                var blockFooter = LDConvert.ByteArrayToStruct<BlockFooterSpartan_t>(measBytes);

                (blockOk, blockMessage) = VerifyBlockFooter(rec, blockFooter, BlockTagSpartan.MEASHIST_LN_OPT, computedCrc);
                
                if (!blockOk)
                {
                    rec.Issues.Add(blockMessage);
                }

                _measHistRec.measLnDataHeader = blockHeader;
                _measHistRec.measLnData = lnData;
                _measHistRec.measLnDataFooter = blockFooter;
            }
            else
            {
                rec.Issues.Add(blockMessage);
            }
            return blockOk;
        }

        /// <summary>
        /// Follows the same steps for a MEASHIST_OBA_OPT component, read as a 48-bin struct, and
        /// fills the Oba fields of _measHistRec.
        /// </summary>
        bool ParseMeasHistObaData(Stream source, ISpartanRecord rec, byte[] measBytes, BlockHeaderSpartan_t blockHeader)
        {
            var (blockOk, blockMessage) = VerifyBlockHeader(rec, blockHeader, BlockTagSpartan.MEASHIST_OBA_OPT, 1, 1);
            if (blockOk)
            {
                ObaData48Bins_t obaData = new ObaData48Bins_t();
                var sizeOfOba = Marshal.SizeOf(obaData);

                var obaPayloadLength = blockHeader.length;

                if (obaPayloadLength < 0 || obaPayloadLength > measBytes.Length)
                {
                    return false;
                }

                source.Read(measBytes, 0, blockHeader.length);
                obaData = LDConvert.ByteArrayToStruct<ObaData48Bins_t>(measBytes);

                var computedCrc = Crc.Crc16(0, measBytes, 0, blockHeader.length);

                source.Read(measBytes, 0, BlockFooterSize);
                var blockFooter = LDConvert.ByteArrayToStruct<BlockFooterSpartan_t>(measBytes);

                (blockOk, blockMessage) = VerifyBlockFooter(rec, blockFooter, BlockTagSpartan.MEASHIST_OBA_OPT, computedCrc);

                if (!blockOk)
                {
                    rec.Issues.Add(blockMessage);
                }

                _measHistRec.measObaDataHeader = blockHeader;
                _measHistRec.measObaData = obaData;
                _measHistRec.measObaDataFooter = blockFooter;
            }
            else
            {
                rec.Issues.Add(blockMessage);
            }
            return blockOk;
        }
    }
}
