/*
 * Decodes the time history section of a Spartan file for both the 256-byte and the variable-size
 * record layouts. Parse first checks for a TIMEHIST file header, and falls back to accepting a
 * bare block header with a logged issue. It then walks the blocks: each verified, CRC-checked
 * block gives an overhead (period, start time, enabled metric flags, record count), followed by
 * packed entries that TimeHistoryEntry_t deserializes. The first valid block fixes the entry size,
 * the supported metric flags and the metric mapping for every later block, while timestamps
 * advance by the block period. CalculateRecordSize turns the enabled flags into the approximate
 * byte size of one entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LDStrings.Properties;
using BrireTo.SDK.TelvoTec.Utilities;

namespace BrireTo.SDK.TelvoTec.SpartanFileParsers
{
    [FileVersion(Version = SpartanFileBlockVersion.TWO_FIFTY_SIX_BYTE_RECORD_VERSION)]
    [FileVersion(Version = SpartanFileBlockVersion.VARIABLE_SIZE_RECORD_VERSION)]
    [FileSection(Section = SpartanFileBlock.TIME_HISTORY)]
    public class SpartanTimeHistParserV4 : SpartanRecordParser
    {
        /// <summary>
        /// Added to a block tag for file header and block start tags. Footer end tags use the block
        /// tag minus this value.
        /// </summary>
        private const int SpartanTagBase = 730000000;

        /// <summary>
        /// These masks are ANDed with the first block's enabled flags. Because B3 and B4 are zero,
        /// those flag sets always end up cleared on the record.
        /// </summary>
        private const TimeHistoryMetricFlags SupportedMetricFlags = unchecked((TimeHistoryMetricFlags)(-8449));
        private const TimeHistoryMetricFlags_B2 SupportedMetricFlagsB2 = (TimeHistoryMetricFlags_B2)127;
        private const TimeHistoryMetricFlags_B3 SupportedMetricFlagsB3 = 0;
        private const TimeHistoryMetricFlags_B4 SupportedMetricFlagsB4 = 0;

        // Old 256-byte Record, stores records from X49 and X72
        // 20 byte overhead
        // 237 records
        /// <inheritdoc/>
        public override unsafe (ParseResult, ParseError) Parse(Stream source, SpartanFileBlockVersion blockVersion, ManifestEntrySpartan_t manifestEntry, ISpartanRecord record)
        {
            // Stays NoResult unless a block is decoded (Success) or something fails (ParseError),
            // so an empty section returns NoResult.
            ParseResult parseResult = ParseResult.NoResult;
            ParseError parseError = ParseError.NONE;

            if (!(record is SpartanRecord spartanRecord))  // This step not needed. Still needed at this time for the old MeasurementRecord
            {
                return (parseResult, parseError);
            }

            if (manifestEntry.length <= 0)
            {
                return (parseResult, parseError);
            }

            var verifiedFileHeader = false;

            source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
            // Despite its name, this holds the section's start. The loop bound is this value plus
            // the manifest length.
            var endPosition = source.Position;

            // The same bytes at the section start are read twice, once as a block header and once
            // as a file header, so they can still be checked as a block header if the file header
            // test fails.
            var blockHeader = source.ReadStruct<BlockHeaderSpartan_t>();

            source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
            var fileHeader = source.ReadStruct<FileInfoHeaderSpartan_t>();
            if ((fileHeader.name != null) && fileHeader.name.StartsWith("TIMEHIST") &&
                (fileHeader.tag == SpartanTagBase + (int)BlockTagSpartan.X23_TIMEHIST))
            {
                verifiedFileHeader = true;
            }
            else
            {
                // The section starts with a block header instead of a file header. The issue is
                // logged but parsing goes on, and the seek back makes the loop re-read that block
                // header as its first block.
                var (blockHeaderVerified, error) = VerifyBlockHeader(blockHeader, spartanRecord, BlockTagSpartan.X23_TIMEHIST);
                if (blockHeaderVerified)
                {
                    verifiedFileHeader = true;
                    var fileHeaderString =
                        $"{BlockTagSpartan.X23_TIMEHIST.GetLocalizedDisplayString()} File Header";
                    var blockHeaderString =
                        $"{((BlockTagSpartan) (blockHeader.starttag - SpartanTagBase))
                            .GetLocalizedDisplayString()} Block Header";
                    spartanRecord.Issues.Add(string.Format(Resources.GIDS_ERROR_BAD_HEADER, fileHeaderString,
                        blockHeaderString));
                    // Part of the fix for a certain defective TimeHist header where the name is NULL and tag is B6E804DC, GC#98
                    source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
                }
                else
                {
                    // Neither header matched, so no time history list is created and the result
                    // stays NoResult.
                    spartanRecord.Issues.Add(error);
                }
            }

            if (verifiedFileHeader)
            {
                // Create the collection to hold the time history records    
                spartanRecord.TimeHistory = new List<TimeHistoryEntry_t>();
                // Carries across blocks, so a run of LAST_RECORD_IN_HIT entries that spans a block
                // boundary is still reduced to its first entry.
                var lastRecordHitTriggered = false;

                // The record was created first and we are to use that settings if there are issues in the structure
                spartanRecord.UsesTimeHistoryPeriodEnum = false;

                TimeHistoryBlockOverheadV5_t thBlockOverhead = default;

                // Set from the first valid block only. Later blocks are assumed to use the same
                // layout.
                int entrySize = 0;
                var foundRepresentativeRecord = false;
                // These are set only when the mapping is built in this call. If the record already
                // had a mapping, they stay 0.
                int blockMetricIndex = 0, blockMeasurementIndex = 0;
                while (source.Position < endPosition + manifestEntry.length)
                {
                    blockHeader = source.ReadStruct<BlockHeaderSpartan_t>();

                    // Verify Block Header
                    var (blockHeaderVerified, error) = VerifyBlockHeader(blockHeader, spartanRecord, BlockTagSpartan.X23_TIMEHIST);
                    if (blockHeaderVerified)
                    {
                        // Copy the data out of the buffer
                        var data = new byte[blockHeader.length];
                        source.Read(data, 0, blockHeader.length);

                        // Read block footer
                        var blockFooter = source.ReadStruct<BlockFooterSpartan_t>();

                        // CRC check the block
                        if ((Crc.Crc16(0, data) == blockFooter.crc) && (blockHeader.starttag == SpartanTagBase + (int)BlockTagSpartan.X23_TIMEHIST) && (blockFooter.endtag == (int)BlockTagSpartan.X23_TIMEHIST - SpartanTagBase))
                        {
                            var dataStream = new MemoryStream(data);

                            // Every 256-byte block overhead is converted into the V5 layout, so
                            // the code after this switch handles a single shape. Only the
                            // variable-size branch validates the period.
                            switch (blockVersion)
                            {
                                case SpartanFileBlockVersion.TWO_FIFTY_SIX_BYTE_RECORD_VERSION:
                                    var externalThBlockOverhead = dataStream.ReadStruct<TimeHistoryBlockOverheadV4_t>();
                                    // Values here have been verified in ProXL.                                    
                                    thBlockOverhead = new TimeHistoryBlockOverheadV5_t
                                    {
                                        blockTimeStamp = externalThBlockOverhead.blockTimeStamp,
                                        tmsOffset = externalThBlockOverhead.tmsOffset,
                                        startStopFlags = externalThBlockOverhead.startStopFlags,
                                        period = externalThBlockOverhead.period,
                                        metricUnitsAppliedFlags = 0, // We don't have this member in V4 block overhead
                                        metricEnabledFlags = externalThBlockOverhead.metricEnabledFlags,
                                        metricEnabledFlags2 = externalThBlockOverhead.metricEnabledFlags2,
                                        metricEnabledFlags3 = externalThBlockOverhead.metricEnabledFlags3,
                                        metricEnabledFlags4 = externalThBlockOverhead.metricEnabledFlags4,
                                        numRecords = externalThBlockOverhead.numRecords
                                    };
                                    break;
                                default:
                                    thBlockOverhead = dataStream.ReadStruct<TimeHistoryBlockOverheadV5_t>();

                                    // Fix for Dev109, GC#262, and GC#472
                                    if (float.IsNaN(thBlockOverhead.period) ||
                                        ((thBlockOverhead.period > 0) && (thBlockOverhead.period < 5e-40)))
                                    {
                                        var periodInt = *(int*)&thBlockOverhead.period;
                                        thBlockOverhead.period = periodInt;
                                    }

                                    // A negative period is replaced with 0.1. A zero period is
                                    // logged as an error and replaced with 1, so the time
                                    // arithmetic below never sees zero from this branch.
                                    if (thBlockOverhead.period < 0)
                                    {
                                        thBlockOverhead.period = 0.1f;
                                    }
                                    // 0 isn't supported, it's used as an error indicator
                                    // Fix for Dev332, GC#204
                                    else if (thBlockOverhead.period == 0)
                                    {
                                        parseResult = ParseResult.ParseError;
                                        parseError = ParseError.TIME_HISTORY;
                                        spartanRecord.Issues.Add(string.Format(Resources.GIDS_ERROR_IN_SECTION + " 1",
                                            BlockTagSpartan.X23_TIMEHIST.GetLocalizedDisplayString()));

                                        thBlockOverhead.period = 1f;
                                    }
                                    break;
                            }                            

                            // Overwritten by each block, so the record keeps the last block's
                            // period.
                            spartanRecord.ThPeriod = thBlockOverhead.period;

                            if (!foundRepresentativeRecord)
                            {
                                foundRepresentativeRecord = true;
                                // Entry size and the masked metric flags come from the first block
                                // that passes its checks.
                                entrySize = CalculateRecordSize(thBlockOverhead, blockVersion);

                                spartanRecord.TimeHistoryMetricFlags = thBlockOverhead.metricEnabledFlags & SupportedMetricFlags;
                                spartanRecord.TimeHistoryMetricFlags_B2 = thBlockOverhead.metricEnabledFlags2 & SupportedMetricFlagsB2;
                                spartanRecord.TimeHistoryMetricFlags_B3 = thBlockOverhead.metricEnabledFlags3 & SupportedMetricFlagsB3;
                                spartanRecord.TimeHistoryMetricFlags_B4 = thBlockOverhead.metricEnabledFlags4 & SupportedMetricFlagsB4;
                            }                          
                            

                            // Passed to both the mapping and the deserializer, so sub-second
                            // periods can change how entries are decoded.
                            var isSub1Second = thBlockOverhead.period < 1.0;

                            var recordsToRead = thBlockOverhead.numRecords;
                            uint recordIndex = 0;
                            // The mapping is built once per record and then shared by every
                            // block's entries.
                            if (spartanRecord.MetricMetaMapping == null)
                            {
                                // Will get the X21 metric units per the currently set X21MetricMeta.UnitsFlags_t
                                var metricMetaMapping = TimeHistoryEntry_t.MapMetricData(thBlockOverhead.metricEnabledFlags, thBlockOverhead.metricEnabledFlags2, thBlockOverhead.metricEnabledFlags3, thBlockOverhead.metricEnabledFlags4, isSub1Second, blockVersion);
                                spartanRecord.MetricMetaMapping = metricMetaMapping;

                                blockMetricIndex = metricMetaMapping.FindIndex(m => m.Id == MetricId.METRIC_TEST_ID);
                                blockMeasurementIndex = metricMetaMapping.FindIndex(m => m.Id == MetricId.METRIC_TEST_ID_2);
                            }

                            // Time in milliseconds: the block timestamp in seconds times
                            // MilliPerSecond, plus tmsOffset. For a stamp of 100 and an offset of
                            // 250, this is 100 × MilliPerSecond + 250.
                            var currentTime = (long)thBlockOverhead.blockTimeStamp * GalneRo.MilliPerSecond + thBlockOverhead.tmsOffset;
                            // The record step in milliseconds, truncated to an integer. For a
                            // period of 0.5 it is half of MilliPerSecond.
                            var recordTime = (uint)(thBlockOverhead.period * GalneRo.MilliPerSecond);
                            // Stops at the end of the payload or after numRecords entries,
                            // whichever comes first. The post-increment makes exactly numRecords
                            // the limit.
                            while ((dataStream.Position < dataStream.Length) && (recordIndex++ < recordsToRead))
                            {
                                TimeHistoryEntry_t entry = null;
                                // The time is handed over as whole seconds plus this leftover
                                // millisecond part.
                                var occurrenceMillisToAdd = (uint)(currentTime % GalneRo.MilliPerSecond);
                                switch (blockVersion)
                                {
                                    case SpartanFileBlockVersion.TWO_FIFTY_SIX_BYTE_RECORD_VERSION:
                                        // The 256-byte layout is read with the ushort variant, and
                                        // every other layout with uint.
                                        entry = TimeHistoryEntry_t.Deserialize_v4<ushort>((uint)(currentTime / GalneRo.MilliPerSecond), dataStream, spartanRecord.MetricMetaMapping, entrySize, isSub1Second, occurrenceMillisToAdd);                                        
                                        break;
                                    default:
                                        entry = TimeHistoryEntry_t.Deserialize_v4<uint>((uint)(currentTime / GalneRo.MilliPerSecond), dataStream, spartanRecord.MetricMetaMapping, entrySize, isSub1Second, occurrenceMillisToAdd);
                                        break;
                                }
                                // Called for every entry, using the metric indices found when the
                                // mapping was built.
                                SwapTwaOn730DueToThemBeingBackwards(record, entry, blockMetricIndex, blockMeasurementIndex);

                                // An overcorrected entry moves time only to the next multiple of
                                // recordTime. With recordTime 500 and a current time of 10200, it
                                // adds 300 to reach 10500. Any other entry adds the full 500.
                                currentTime += entry.Flags.HasFlag(TimeHistoryFlags.OVERCORRECTED_WHEN_OVERCORRECTED) ? recordTime - ((uint)(currentTime % recordTime)) : recordTime;

                                // Ignore duplicate entries where the hit is still in triggered state.
                                if (entry.Flags.HasFlag(TimeHistoryFlags.LAST_RECORD_IN_HIT))
                                {
                                    // Only the first of a run of LAST_RECORD_IN_HIT entries is
                                    // kept. Any entry without that flag resets the run.
                                    if (!lastRecordHitTriggered)
                                    {
                                        lastRecordHitTriggered = true;
                                        spartanRecord.TimeHistory.Add(entry);
                                    }
                                }
                                else
                                {
                                    lastRecordHitTriggered = false;
                                    spartanRecord.TimeHistory.Add(entry);
                                }
                            }

                            // Marks Success after any block with a non-empty payload. This
                            // replaces an earlier ParseError result, while parseError keeps its
                            // value.
                            if ((dataStream.Length > 0) && (dataStream.Position <= dataStream.Length))
                            {
                                parseResult = ParseResult.Success;
                            }
                        }
                        else
                        {
                            parseResult = ParseResult.ParseError;
                            parseError = ParseError.TIME_HISTORY;
                            // The CRC or one of the tags did not match, so the whole block is
                            // skipped. The stream is already past its footer.
                            spartanRecord.Issues.Add(string.Format(Resources.GIDS_ERROR_IN_SECTION + " 2",
                                BlockTagSpartan.X23_TIMEHIST.GetLocalizedDisplayString()));
                        }
                    }
                    else
                    {
                        spartanRecord.Issues.Add(error);
                        parseResult = ParseResult.ParseError;
                        parseError = ParseError.TIME_HISTORY;

                        // Beginning of the fix for a certain defective TimeHist header where the name is NULL and
                        // tag is B6E804DC, GC#98
                        if (!PanicInTheParser((int)source.Position, SpartanFileBlock.TIME_HISTORY, source, ref manifestEntry))
                        {
                            break;
                        }
                        source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
                        // End of the fix for a certain defective TimeHist header where the name is NULL and tag is
                        // B6E804DC, GC#98
                    }
                } // end - while (source.Position < startPosition + manifestEntry.length)
            }
            return (parseResult, parseError);
        }

        /// <summary>
        /// Do not use this method to calculate the record size to write a Spartan record with.
        /// This just provides an approximation for reading data in a stream.
        /// </summary>
        private int CalculateRecordSize(TimeHistoryBlockOverheadV5_t overhead, SpartanFileBlockVersion blockVersion)
        {
            // Every enabled flag adds 2 bytes. The base is 2 bytes for the 256-byte layout and 4
            // for the others.
            int bytesPerEnabledMetric = 2;
            var recordSize = SpartanFileBlockVersion.TWO_FIFTY_SIX_BYTE_RECORD_VERSION == blockVersion
                ? 2
                : 4;

            try
            {
                // Walks single bits from 1 up to the highest listed flag value. The i > 0 test
                // ends the loop if the shift overflows to 0. With bits 0 and 3 set, 4 bytes are
                // added.
                for (uint i = 0x01; i <= (uint)HighestValue<TimeHistoryMetricFlags, DisplayStringAttribute>.Get() && i > 0; i <<= 1)
                {
                    var metricFlag = (TimeHistoryMetricFlags)i;
                    if (overhead.metricEnabledFlags.HasFlag(metricFlag))
                    {
                        recordSize += bytesPerEnabledMetric;
                    }
                }

                for (uint i = 0x01; i <= (uint)HighestValue<TimeHistoryMetricFlags_B2, DisplayStringAttribute>.Get() && i > 0; i <<= 1)
                {
                    var metricFlag = (TimeHistoryMetricFlags_B2)i;
                    if (overhead.metricEnabledFlags2.HasFlag(metricFlag))
                    {
                        recordSize += bytesPerEnabledMetric;
                    }
                }

                for (uint i = 0x01; i <= (uint)HighestValue<TimeHistoryMetricFlags_B3, DisplayStringAttribute>.Get() && i > 0; i <<= 1)
                {
                    var metricFlag = (TimeHistoryMetricFlags_B3)i;
                    if (overhead.metricEnabledFlags3.HasFlag(metricFlag))
                    {
                        recordSize += bytesPerEnabledMetric;
                    }
                }

                for (uint i = 0x01; i <= (uint)HighestValue<TimeHistoryMetricFlags_B4, DisplayStringAttribute>.Get() && i > 0; i <<= 1)
                {
                    var metricFlag = (TimeHistoryMetricFlags_B4)i;
                    if (overhead.metricEnabledFlags4.HasFlag(metricFlag))
                    {
                        recordSize += bytesPerEnabledMetric;
                    }
                }
            }
            catch (Exception ex)
            {
                ex.ToFullExceptionString();
            }

            // V4 changed the mapping for certain metrics to uint16s instead of 32 bit values
            // (V4 only has 721 dBXT Max, V3 was exclusive to ISO, V4 applies that change to ANSI and UK for flags 14-19).

            // V4 changed the mapping for certain metrics to uint16s instead of 32 bit values
            // In each case below, if the Octave, 1/3 Band, or 8 flag bits are set,
            // subtract a uint16_t's size, and in its place, add the size of the required number of uint16_t's.

            // bit 14 (0x00004000): 1/1 Octave (8 values)
            if (overhead.metricEnabledFlags.HasFlag(TimeHistoryMetricFlags.METRIC_OCTAVES))
            {
                recordSize -= bytesPerEnabledMetric;
                recordSize += bytesPerEnabledMetric * SpartanConstants.Num821OctaveBins;
            }

            // bit 15 (0x00008000): 1/3 Octave (24 values)
            if (overhead.metricEnabledFlags.HasFlag(TimeHistoryMetricFlags.METRIC_THIRDS))
            {
                recordSize -= bytesPerEnabledMetric;
                recordSize += bytesPerEnabledMetric * SpartanConstants.Num821ThirdBins;
            }

            // bit 16 (0x00010000): LrPk 1/1 Octave (8 values)
            if (overhead.metricEnabledFlags.HasFlag(TimeHistoryMetricFlags.METRIC_LR_OCTAVES))
            {
                recordSize -= bytesPerEnabledMetric;
                recordSize += bytesPerEnabledMetric * SpartanConstants.Num821OctaveBins;
            }

            // bit 17 (0x00020000): Pk 1/1 Octave (8 values)
            if (overhead.metricEnabledFlags.HasFlag(TimeHistoryMetricFlags.METRIC_PK_OCTAVES))
            {
                recordSize -= bytesPerEnabledMetric;
                recordSize += bytesPerEnabledMetric * SpartanConstants.Num821OctaveBins;
            }

            // bit 18 (0x00040000): LrPk 1/3 Octave (24 values)
            if (overhead.metricEnabledFlags.HasFlag(TimeHistoryMetricFlags.METRIC_LR_THIRDS))
            {
                recordSize -= bytesPerEnabledMetric;
                recordSize += bytesPerEnabledMetric * SpartanConstants.Num821ThirdBins;
            }

            // bit 19 (0x00080000): Pk 1/3 Octave (24 values)
            if (overhead.metricEnabledFlags.HasFlag(TimeHistoryMetricFlags.METRIC_PK_THIRDS))
            {
                recordSize -= bytesPerEnabledMetric;
                recordSize += bytesPerEnabledMetric * SpartanConstants.Num821ThirdBins;
            }

            // Callers use this only to step through entries while reading a stream.
            return recordSize;
        }
    }
}
