/*
 * Decodes the time-history section named by a manifest entry into a SpartanRecord's TimeHistory
 * list. Here each block carries its period as a signed number of seconds, and the sign selects
 * tmsEnabled for the metric mapping. For models that Is730 reports, the period is taken from the
 * record itself. Parse identifies the section start by a "TIMEHIST" file-info header or a verified
 * block header, then walks header, payload and footer blocks, checking CRC16 and tags. For each
 * checked block it derives a per-record byte length from the enabled metric flags and hands it to
 * Deserialize_v3.
 */
namespace BrireTo.SDK.TelvoTec.SpartanFileParsers
{
    using BrireTo.SDK.LorvaDex.Core;
    using BrireTo.SDK.LorvaDex.Extension;
    using BrireTo.SDK.LorvaDex.Interface;
    using BrireTo.SDK.LorvaDex.Legacy;
    using BrireTo.SDK.LDStrings.Properties;
    using BrireTo.SDK.TelvoTec.Utilities;
    using System.Collections.Generic;
    using System.IO;

    /// <summary>
    /// Time Hist Parser Class V3
    /// Time histories for X-18xx, X-23xx, and also now 7xx and 8xx have a variable metric and variable period.
    /// </summary>
    [FileVersion(Version = SpartanFileBlockVersion.TimeHist3)]
    [FileSection(Section = SpartanFileBlock.TimeHistory)]
    public class SpartanTimeHistParserV3 : SpartanRecordParser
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
                // Gates the block loop; left false, the method returns NoResult and None, with
                // only the verification message recorded.
                var correct_block_found = false;

                // Move to starting offset
                source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);

                // Get Header Size
                var startPos = source.Position;
                var blockHeader = source.ReadStruct<BlockHeaderSpartan_t>();

                // Move back to header start
                source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
                // The same start bytes are read again as a file-info header. On the old-style
                // match the stream stays past this header, so the first block header is read from
                // there.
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
                    var (blockVerified, verifyMessage) = this.VerifyBlockHeader(blockHeader, spartanRecord, BlockTagSpartan.TimeHist);

                    // Do we have a correct block?
                    if (blockVerified)
                    {
                        correct_block_found = true;

                        // A bad-header issue is logged even though the block header verified, then
                        // the stream is rewound so the loop rereads that header. The block label
                        // is starttag minus 730000000, cast to BlockTagSpartan.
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
                        // Unrecognised start: the message is kept and no blocks are read.
                        spartanRecord.Issues.Add(verifyMessage);
                    }
                }

                // Carry on...
                if (correct_block_found)
                {
                    // Any existing list is replaced. previously_paused persists across blocks, so
                    // a paused run spanning blocks still keeps only its first entry.
                    spartanRecord.TimeHistory = new List<TimeHistoryEntry_t>();
                    var previously_paused = false;

                    // This model test tells the record whether its period is enum-based and,
                    // below, replaces each block's period with the record's own. ThPeriod is
                    // cleared so that only a decoded block sets it.
                    var is730 = spartanRecord.Model.GetMeterTypeFromModel().Is730();
                    spartanRecord.UsesTimeHistoryPeriodEnum = is730;
                    spartanRecord.ThPeriod = null;
                    var twa3index = 0;
                    var twa5index = 0;

                    // The loop ends at startPos plus manifestEntry.length; that length can change
                    // when PanicInTheParser updates the entry by ref.
                    while (source.Position < startPos + manifestEntry.length)
                    {
                        blockHeader = source.ReadStruct<BlockHeaderSpartan_t>();

                        // Confirm block tag & version
                        var (blockVerified, verifyMessage) = this.VerifyBlockHeader(blockHeader, spartanRecord, BlockTagSpartan.TimeHist);
                        // Bytes left in the section after this header. A negative length, or a
                        // payload that would pass the section or stream end, goes to the failure
                        // branch without being read.
                        var remainingSectionLength = startPos + manifestEntry.length - source.Position;
                        if (blockVerified
                            && blockHeader.length >= 0
                            && blockHeader.length <= remainingSectionLength
                            && blockHeader.length <= source.Length - source.Position)
                        {
                            byte[] dataBuf = new byte[blockHeader.length];
                            source.Read(dataBuf, 0, blockHeader.length);
                            var blockFooter = source.ReadStruct<BlockFooterSpartan_t>();

                            // CRC16 is seeded with 0 over the payload alone and must match the
                            // footer's crc, together with the fixed start and end tags.
                            var actualCrc = Crc.Crc16(0, dataBuf);

                            if (actualCrc == blockFooter.crc &&
                                blockHeader.starttag == 730000007 &&
                                blockFooter.endtag == -729999993)
                            {
                                // Records are decoded from a copy of this block's payload, which
                                // starts with the overhead struct.
                                MemoryStream ms = new MemoryStream(dataBuf);

                                TimeHistoryBlockOverhead_t overheadData = ms.ReadStruct<TimeHistoryBlockOverhead_t>();

                                // metric has a first byte and subsequent 2 bytes for modifiers
                                var metricLength = 2;
                                // counting number of bits set in our value
                                for (uint i = 1; i <= (uint)HighestValue<TimeHistoryMetricFlags, DisplayStringAttribute>.Get() && i > 0; i <<= 1)
                                {
                                    // Each enabled single-bit flag adds 2 bytes to a length that
                                    // starts at 2. The loop walks 1, 2, 4 and so on up to the
                                    // highest TimeHistoryMetricFlags value, and its i > 0 test
                                    // stops it if the shift overflows to 0. Three enabled bits
                                    // give 2 + 3 * 2 = 8.
                                    if ((overheadData.metricEnabledFlags).HasFlag((TimeHistoryMetricFlags)i))
                                    {
                                        metricLength += 2;
                                    }
                                }

                                // counting bit sizes (conveniently a x.5.1 specific data length difference)
                                // to account for a variable data length, in the array subject to change with subsequent binary versions
                                if ((overheadData.metricEnabledFlags).HasFlag(TimeHistoryMetricFlags.Oba11))
                                {
                                    // The octave-band metric's counted 2 bytes are swapped for 2
                                    // bytes per bin. With four bits set including Oba11, the
                                    // length is 2 + 8 - 2 + 2 * Num821OctaveBins.
                                    metricLength -= 2;
                                    metricLength += 2 * SpartanConstants.Num821OctaveBins;
                                }

                                if ((overheadData.metricEnabledFlags).HasFlag(TimeHistoryMetricFlags.Oba13))
                                {
                                    // Same replacement for the third-octave metric, using
                                    // Num821ThirdBins.
                                    metricLength -= 2;
                                    metricLength += 2 * SpartanConstants.Num821ThirdBins;
                                }

                                // Update our flags on the record
                                spartanRecord.TimeHistoryMetricFlags = overheadData.metricEnabledFlags & TimeHistoryMetricFlags.SupportedFields;

                                if (is730)
                                {
                                    // The stored period is overwritten before it feeds th_period
                                    // and the mapping's tmsEnabled test.
                                    overheadData.period = (short)spartanRecord.GetTimeHistoryPeriod();
                                }

                                // Absolute value of the period, or 1 when it is 0, so the modulus
                                // below is never zero; -10 gives 10 and 0 gives 1.
                                uint th_period = (uint)((overheadData.period != 0) ? (overheadData.period < 0 ? -overheadData.period : overheadData.period) : 1);

                                // Update the record
                                spartanRecord.ThPeriod = th_period;

                                // Built only when the record has no mapping, so the first decoded
                                // block's flags and period sign decide the layout for later
                                // blocks; a negative period sets tmsEnabled.
                                if (spartanRecord.MetricMetaMapping == null)
                                {
                                    // map the active metrics to their id's for decoding
                                    var mapping = TimeHistoryEntry_t.MapMetricData(
                                        overheadData.metricEnabledFlags,
                                        TimeHistoryMetricFlags_B2.None,
                                        TimeHistoryMetricFlags_B3.None,
                                        TimeHistoryMetricFlags_B4.None,
                                        tmsEnabled: (overheadData.period < 0),
                                        fileVersion: SpartanFileBlockVersion.TimeHist3);
                                    spartanRecord.MetricMetaMapping = mapping;
                                    // FindIndex yields -1 for a missing metric. When the mapping
                                    // already existed, both indices keep their initial 0.
                                    twa3index = mapping.FindIndex(m => m.Id == MetricId.TWA3);
                                    twa5index = mapping.FindIndex(m => m.Id == MetricId.TWA5);
                                }

                                // used to keep track of the number of discrete meta data fields to parse
                                uint numRecordsParsed = 0;

                                // Create a timestamp for the first record
                                uint theTimestamp = overheadData.blockTimeStamp;

                                // Post-increment keeps numRecordsParsed 1-based in the body. The
                                // loop ends when the payload is exhausted or numRecords entries
                                // have been attempted; with numRecords 2, the body runs for 1 and
                                // 2.
                                while (ms.Position < ms.Length
                                    && (long)numRecordsParsed++ < overheadData.numRecords)
                                {
                                    // Stamped with base plus period times the zero-based index;
                                    // the per-record length computed above goes with the mapping
                                    // and flags.
                                    var timeHistoryData = TimeHistoryEntry_t.Deserialize_v3(
                                        theTimestamp + th_period * (numRecordsParsed - 1),
                                        ms,
                                        spartanRecord.MetricMetaMapping,
                                        overheadData.metricEnabledFlags,
                                        metricLength);
                                    // The TWA3 and TWA5 indices from the mapping step are passed
                                    // with the entry and the original record.
                                    SwapTwaOn730DueToThemBeingBackwards(record, timeHistoryData, twa3index, twa5index);

                                    // Round down the timestamp to the nearest TH period
                                    if (theTimestamp % th_period != 0)
                                    {
                                        // Rounding applies after the first record: with
                                        // blockTimeStamp 61 and period 10, record one gets 61, the
                                        // base becomes 60, and record two gets 70.
                                        theTimestamp -= (theTimestamp % th_period);
                                    }

                                    // Detect Paused History
                                    if (timeHistoryData.Flags.HasFlag(TimeHistoryFlags.PAUSED))
                                    {
                                        // Consecutive paused entries collapse to the first one; a
                                        // non-paused entry resets the run.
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

                                // Success is set per decoded block; a later failure sets
                                // ParseError, and a later success does not clear parse_error.
                                if (ms.Length > 0 && ms.Position <= ms.Length)
                                {
                                    parse_result = ParseResult.Success; // parse success, even if there are parse issues. issues are reported during validation.
                                }
                            }
                            else
                            {
                                // CRC or tag mismatch: only the generic in-section error is
                                // logged, and reading continues after this footer.
                                parse_result = ParseResult.ParseError;
                                parse_error = ParseError.TimeHistory;

                                spartanRecord.Issues.Add(string.Format(Resources.GIDS_ERROR_IN_SECTION, BlockTagSpartan.TimeHist.GetLocalizedDisplayString()));
                            }
                        }
                        else
                        {
                            parse_result = ParseResult.ParseError;
                            parse_error = ParseError.TimeHistory;
                            // A verified header with a bad length gets the generic section error;
                            // an unverified header gets its verification message.
                            if (blockVerified)
                            {
                                spartanRecord.Issues.Add(string.Format(Resources.GIDS_ERROR_IN_SECTION, BlockTagSpartan.TimeHist.GetLocalizedDisplayString()));
                            }
                            else
                            {
                                spartanRecord.Issues.Add(verifyMessage);
                            }

                            // The offset just past the rejected header is passed with the entry by
                            // ref, so the call can change the start offset and length.
                            if (this.PanicInTheParser(
                                panickedBlockOffset: (int)source.Position,
                                currentBlock: SpartanFileBlock.TimeHistory,
                                inputFileStream: source,
                                entry: ref manifestEntry))
                            {
                                // Recovery accepted: the loop resumes from the possibly updated
                                // start offset, while startPos keeps its first value.
                                source.Seek(manifestEntry.startOffset, SeekOrigin.Begin); // reset to entry start
                            }
                            else
                            {
                                // No recovery: the remaining blocks are skipped and the error
                                // result is kept.
                                break;
                            }
                        }
                    }
                }
            }

            // NoResult and None when no parsing was attempted; otherwise, the values the last
            // handled blocks left.
            return (parse_result, parse_error);
        }
        #endregion
    }
}
