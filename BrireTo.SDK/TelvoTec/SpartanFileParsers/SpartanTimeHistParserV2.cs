/*
 * Reads the time-history section named by a manifest entry from a Spartan file stream into a
 * SpartanRecord's TimeHistory list. Parse first identifies the section start in one of two ways: a
 * file-info header whose name begins with "TIMEHIST" and whose tag matches, or a block header that
 * VerifyBlockHeader accepts. It then walks the section as a chain of header, payload and footer
 * blocks. Each payload's CRC16 and tags are checked before its records are decoded from an
 * in-memory copy. Record timestamps are the block start time plus a per-record period that
 * GetSecondsFromPeriodEnum derives from the block's period code.
 */
namespace BrireTo.SDK.TelvoTec.SpartanFileParsers
{
    using BrireTo.SDK.LorvaDex.Core;
    using BrireTo.SDK.LorvaDex.Extension;
    using BrireTo.SDK.LorvaDex.Interface;
    using BrireTo.SDK.LorvaDex.Legacy;
    using BrireTo.SDK.LDStrings.Properties;
    using BrireTo.SDK.TelvoTec.Utilities;
    using System;
    using System.Collections.Generic;
    using System.IO;

    /// <summary>
    /// Time Hist Parser Class V2.
    /// Time histories use a variable period.
    /// </summary>
    [FileVersion(Version = SpartanFileBlockVersion.TimeHist2)]
    [FileSection(Section = SpartanFileBlock.TimeHistory)]
    public class SpartanTimeHistParserV2 : SpartanRecordParser
    {
        #region Methods

        /// <summary>
        /// Method to parse a time history file
        /// </summary>
        /// <param name="source">Source stream used to parse Time History data file</param>
        /// <param name="blockVersion">File block version</param>
        /// <param name="manifestEntry">Manifest entry to parse</param>
        /// <param name="record">Spartan record which will be populated by this parser</param>
        /// <returns>Value tuple consisting of parse result and parse error</returns>
        public override (ParseResult, ParseError) Parse(
            Stream source,
            SpartanFileBlockVersion blockVersion,
            ManifestEntrySpartan_t manifestEntry,
            ISpartanRecord record)
        {
            // Local Vars
            ParseResult parse_result = ParseResult.NoResult;
            ParseError parse_error = ParseError.None;

            // Try to cast to the experiment type
            if (record is SpartanRecord spartanRecord
                && manifestEntry.length > 0)
            {
                // Gates the whole block loop; when it stays false the method returns NoResult and
                // None, with only the verification message left in Issues.
                var correct_block_found = false;

                // Move to starting offset
                source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);

                // Get Header Size
                var startPos = source.Position;
                // The first bytes are read as a block header, then the stream is rewound so the
                // same bytes can be reread as a file-info header; these two views pick the
                // identification path.
                var blockHeader = source.ReadStruct<BlockHeaderSpartan_t>();

                // Move back to header start
                source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
                // On the old-style match the stream stays just past this header, so the block loop
                // starts after it rather than at the start offset.
                var fileHeader = source.ReadStruct<FileInfoHeaderSpartan_t>();

                // If we have a meta string match, use the old style file identification
                if (fileHeader.name != null
                    && fileHeader.name.StartsWith("TIMEHIST")
                    && fileHeader.tag == 730000007)
                {
                    correct_block_found = true;
                }
                else
                {
                    // Fallback identification: the start bytes are checked as a block header
                    // against the expected tag and version.
                    var (blockVerified, verifyMessage) = this.VerifyBlockHeader(blockHeader, spartanRecord, BlockTagSpartan.TimeHist);

                    // Do we have a correct block?
                    if (blockVerified)
                    {
                        correct_block_found = true;

                        // A bad-header issue is still logged even though the block header
                        // verified. Its block label is starttag minus 730000000, cast to
                        // BlockTagSpartan for its display string.
                        string message = string.Format(
                            Resources.GIDS_ERROR_BAD_HEADER,
                            BlockTagSpartan.TimeHist.GetLocalizedDisplayString() + " File Header",
                            ((BlockTagSpartan)(blockHeader.starttag - 730000000)).GetLocalizedDisplayString() + " Block Header");
                        spartanRecord.Issues.Add(message);

                        // Move back to header start
                        source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
                    }
                    else
                    {
                        // Neither path matched, so the message is recorded and the section is
                        // skipped with the initial result values.
                        spartanRecord.Issues.Add(verifyMessage);
                    }
                }

                // Carry on...
                if (correct_block_found)
                {
                    // Any existing list is replaced. previously_paused lives outside the block
                    // loop, so a run of paused entries is collapsed even when it spans blocks.
                    spartanRecord.TimeHistory = new List<TimeHistoryEntry_t>();
                    var previously_paused = false;
                    // These stay 0 unless the mapping is built during this call; FindIndex gives
                    // -1 for a metric that is absent from the mapping.
                    var twa3index = 0;
                    var twa5index = 0;

                    // Blocks are read back to back until the section end, which is startPos plus
                    // manifestEntry.length; PanicInTheParser can change that length through its
                    // ref argument.
                    while (source.Position < startPos + manifestEntry.length)
                    {
                        blockHeader = source.ReadStruct<BlockHeaderSpartan_t>();

                        // Confirm block tag & version
                        var (blockVerified, verifyMessage) = this.VerifyBlockHeader(blockHeader, spartanRecord, BlockTagSpartan.TimeHist);
                        // Bytes left in the section after this header. A negative length, or one
                        // that runs past the section or the stream, sends the block to the failure
                        // branch instead of allocating and reading.
                        var remainingSectionLength = startPos + manifestEntry.length - source.Position;
                        if (blockVerified
                            && blockHeader.length >= 0
                            && blockHeader.length <= remainingSectionLength
                            && blockHeader.length <= source.Length - source.Position)
                        {
                            byte[] dataBuf = new byte[blockHeader.length];
                            source.Read(dataBuf, 0, blockHeader.length);
                            var blockFooter = source.ReadStruct<BlockFooterSpartan_t>();

                            // CRC16 is seeded with 0 and covers the payload only. It must equal
                            // the footer's crc, and both tags must equal the fixed constants,
                            // before any record is decoded.
                            var actualCrc = Crc.Crc16(0, dataBuf);

                            if (actualCrc == blockFooter.crc &&
                                blockHeader.starttag == 730000007 &&
                                blockFooter.endtag == -729999993)
                            {
                                // Decoding reads from a copy of the payload, so Deserialize_v2
                                // works only on this block's bytes.
                                MemoryStream ms = new MemoryStream(dataBuf);

                                // The overhead struct at the payload start supplies the block
                                // start time, the period code, the enabled metric flags and the
                                // record count; the records follow it.
                                TimeHistoryBlockOverhead_t overheadData = ms.ReadStruct<TimeHistoryBlockOverhead_t>();

                                // used to keep track of the number of discrete meta data fields to parse
                                uint numRecordsParsed = 0;

                                // Create a timestamp for the first record
                                uint theTimestamp = overheadData.blockTimeStamp;

                                // The mapping is built only when the record has none, so the first
                                // decoded block's metricEnabledFlags fix the layout for all later
                                // blocks. The extra flag sets are passed as None.
                                if (spartanRecord.MetricMetaMapping == null)
                                {
                                    // map the active metrics to their id's for decoding
                                    var mapping = TimeHistoryEntry_t.MapMetricData(
                                        overheadData.metricEnabledFlags,
                                        TimeHistoryMetricFlags_B2.None,
                                        TimeHistoryMetricFlags_B3.None,
                                        TimeHistoryMetricFlags_B4.None,
                                        fileVersion: SpartanFileBlockVersion.TimeHist2);

                                    spartanRecord.MetricMetaMapping = mapping;
                                    twa3index = mapping.FindIndex(m => m.Id == MetricId.TWA3);
                                    twa5index = mapping.FindIndex(m => m.Id == MetricId.TWA5);
                                }

                                // Post-increment makes numRecordsParsed 1-based inside the body,
                                // and short-circuiting skips the increment once the buffer is
                                // exhausted. With numRecords 3, the body runs for 1, 2 and 3
                                // unless the payload ends first.
                                while (ms.Position < ms.Length
                                    && numRecordsParsed++ < overheadData.numRecords)
                                {
                                    // Codes 5S, 15S, 30S and 60S give those seconds, and any other
                                    // code gives 1.
                                    var th_period = GetSecondsFromPeriodEnum(overheadData.period);

                                    // Timestamp is the base plus the period times the zero-based
                                    // index; base 1000, period 5 and the third record give 1000 +
                                    // 5 * 2 = 1010.
                                    var timeHistoryData = TimeHistoryEntry_t.Deserialize_v2(
                                        theTimestamp + th_period * (numRecordsParsed - 1),
                                        ms,
                                        spartanRecord.MetricMetaMapping,
                                        overheadData.metricEnabledFlags);
                                    // The TWA3 and TWA5 column indices found when the mapping was
                                    // built are passed along with the entry and the original
                                    // record.
                                    SwapTwaOn730DueToThemBeingBackwards(record, timeHistoryData, twa3index, twa5index);

                                    // Set some other properties
                                    spartanRecord.TimeHistoryMetricFlags = overheadData.metricEnabledFlags & TimeHistoryMetricFlags.SupportedFields;
                                    // These are written on every record, so afterwards the record
                                    // holds the flags, masked to SupportedFields, and the period
                                    // of the last decoded block.
                                    spartanRecord.ThPeriod = th_period;

                                    // Round down the timestamp to the nearest TH period
                                    if (theTimestamp % th_period != 0)
                                    {
                                        // The base is rounded down only after the first record has
                                        // used it. With blockTimeStamp 1003 and period 5, record
                                        // one is stamped 1003, the base becomes 1000, and records
                                        // two and three get 1005 and 1010.
                                        theTimestamp -= (theTimestamp % th_period);
                                    }

                                    // Detect Paused History
                                    if (timeHistoryData.Flags.HasFlag(TimeHistoryFlags.PAUSED))
                                    {
                                        // Only the first entry of a paused run is kept: flags
                                        // normal, paused, paused, normal, paused keep entries one,
                                        // two, four and five.
                                        if (!previously_paused)
                                        {
                                            previously_paused = true;
                                            spartanRecord.TimeHistory.Add(timeHistoryData);
                                        }
                                    }
                                    else
                                    {
                                        previously_paused = false;
                                        spartanRecord.TimeHistory.Add(timeHistoryData);
                                    }
                                }

                                // Success is set per decoded block. A later failing block turns
                                // the result back to ParseError, and a later success sets Success
                                // again but leaves parse_error as TimeHistory.
                                if (ms.Length > 0 && ms.Position <= ms.Length)
                                {
                                    parse_result = ParseResult.Success; // parse success, even if there are parse issues. issues are reported during validation.
                                }
                            }
                            else
                            {
                                // CRC or tag mismatch: the header's verifyMessage and the generic
                                // in-section error are logged, and the loop continues from just
                                // after this footer.
                                spartanRecord.Issues.Add(verifyMessage);
                                parse_result = ParseResult.ParseError;
                                parse_error = ParseError.TimeHistory;

                                spartanRecord.Issues.Add(string.Format(Resources.GIDS_ERROR_IN_SECTION, BlockTagSpartan.TimeHist.GetLocalizedDisplayString()));
                            }
                        }
                        else
                        {
                            // The header was rejected or its length was out of range. The stream
                            // sits just after the header, and that offset goes to PanicInTheParser
                            // with the entry by ref.
                            parse_result = ParseResult.ParseError;
                            parse_error = ParseError.TimeHistory;

                            if (this.PanicInTheParser(
                                panickedBlockOffset: (int)source.Position,
                                currentBlock: SpartanFileBlock.TimeHistory,
                                inputFileStream: source,
                                entry: ref manifestEntry))
                            {
                                // Recovery accepted: parsing restarts from the entry's start
                                // offset, which the call may have changed. startPos is not
                                // recomputed.
                                source.Seek(manifestEntry.startOffset, SeekOrigin.Begin); // reset to entry start
                            }
                            else
                            {
                                // No recovery, so the rest of the section is abandoned with the
                                // error result.
                                break;
                            }
                        }
                    }
                }
            }

            // NoResult and None when the record is not a SpartanRecord, the entry is empty or the
            // start is unrecognised; otherwise, whatever the block loop last set.
            return (parse_result, parse_error);
        }

        /// <summary>
        /// Maps the DosTimeHistPeriod_t code to seconds. Unknown codes fall back to 1, which keeps
        /// the value usable as the modulus in the timestamp rounding.
        /// </summary>
        private uint GetSecondsFromPeriodEnum(short periodEnum)
        {
            uint seconds = 1;

            switch ((DosTimeHistPeriod_t)periodEnum)
            {
                case DosTimeHistPeriod_t.DTH_PERIOD_5S:
                    seconds = 5;
                    break;
                case DosTimeHistPeriod_t.DTH_PERIOD_15S:
                    seconds = 15;
                    break;
                case DosTimeHistPeriod_t.DTH_PERIOD_30S:
                    seconds = 30;
                    break;
                case DosTimeHistPeriod_t.DTH_PERIOD_60S:
                    seconds = 60;
                    break;
                default:
                    break;
            }

            return seconds;
        }
        #endregion
    }
}
