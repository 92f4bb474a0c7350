/*
 * Reads the time history section of a Spartan record. It accepts either a TIMEHIST file info
 * header or a valid block header at the entry start, and adds a note about the bad header in the
 * second case. Each block that passes the header, length, CRC and tag checks is unpacked from a
 * memory stream. Its overhead (V4 is copied into the V5 shape) supplies the period, the start time
 * and the metric flags. The first such block fixes the record byte size and the metric mapping,
 * and records are then deserialized with timestamps stepped by the period. Runs of paused entries
 * collapse to one, and a broken block header hands control to PanicInTheParser, which may restart
 * the walk.
 */
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.TelvoTec.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using BrireTo.SDK.LDStrings.Properties;

namespace BrireTo.SDK.TelvoTec
{
    [FileVersion(Version = SpartanFileBlockVersion.TimeHist4)]
    [FileVersion(Version = SpartanFileBlockVersion.TimeHist5)]
    [FileSection(Section = SpartanFileBlock.TimeHistory)]
    [ComVisible(true)]
    public class SpartanTimeHistParserV4 : SpartanRecordParser
    {
        /// <summary>
        /// This start tag is required on the TIMEHIST file info header and on every time history
        /// block; blocks must also end with TimeHistoryEndTag.
        /// </summary>
        private const int TimeHistoryTag = 730000007;
        private const int TimeHistoryEndTag = -729999993;
        /// <summary>
        /// It is subtracted from a block's start tag to name the block type that was found, in the
        /// bad-header note.
        /// </summary>
        private const int BlockTagBase = 730000000;
  
        public override (ParseResult result, ParseError parseError) Parse(Stream source, SpartanFileBlockVersion blockVersion, ManifestEntrySpartan_t manifestEntry, ISpartanRecord record)
        {
            // NoResult is replaced by Success only after a block's records have been read, so an
            // entry with no valid block reports NoResult.
            var result = ParseResult.NoResult;
            var parseError = ParseError.None;
            if (record is SpartanRecord x21Record)
            {
                if (manifestEntry.length > 0)
                {
                    bool godFileHeader = false;
                    
                    source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
                    
                    long saveDataStreamPosition = source.Position;
                    // The same bytes at the entry start are read twice, first as a block header
                    // and then, after seeking back, as a file info header, to find out which of
                    // the two the section begins with.
                    BlockHeaderSpartan_t blockHeader = source.ReadStruct<BlockHeaderSpartan_t>();
                    
                    source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
                    FileInfoHeaderSpartan_t fileInfoHeader = source.ReadStruct<FileInfoHeaderSpartan_t>();

                    if (fileInfoHeader.name != null && fileInfoHeader.name.StartsWith("TIMEHIST") && fileInfoHeader.tag == TimeHistoryTag)
                    {
                        godFileHeader = true;
                    }
                    else if(VerifyBlockHeader(blockHeader, x21Record, BlockTagSpartan.TimeHist))
                    {
                        // There is no file info header, but the section starts directly with a
                        // valid time history block. A note records the expected and the found
                        // header, and the seek back lets the loop read that block header again.
                        godFileHeader = true;
                        x21Record.Notes.Add(
                            string.Format(Resources.GIDS_ERROR_BAD_HEADER, BlockTagSpartan.TimeHist.GetLocalizedDisplayString() + " File Header",                            
                            ((BlockTagSpartan)(blockHeader.starttag - BlockTagBase)).GetLocalizedDisplayString() + " Block Header"));
                        source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
                    }

                    if (godFileHeader)
                    {
                        // The list is replaced on every parse. prevWasPaused lives outside the
                        // block loop, so a paused run that spans two blocks still keeps only its
                        // first entry.
                        x21Record.TimeHistory = new List<TimeHistoryEntry_t>();
                        bool prevWasPaused = false;
                        x21Record.UsesTimeHistoryPeriodEnum = false;
                        // One instance is reused across blocks. For V4 blocks only the copied
                        // fields are refreshed, and the other fields keep the values they had at
                        // construction.
                        TimeHistoryBlockOverheadV5_t overhead = new TimeHistoryBlockOverheadV5_t();

                        int recordSize = 0;
                        // recordSize and the stored metric flags come from the first valid block
                        // only; later blocks reuse them.
                        bool bFirstTH = false;
                        while (source.Position < saveDataStreamPosition + manifestEntry.length)
                        {
                            blockHeader = source.ReadStruct<BlockHeaderSpartan_t>();

                            // A valid time history header and a payload length that fits in the
                            // rest of the stream are both required before the payload is
                            // allocated.
                            if (VerifyBlockHeader(blockHeader, x21Record, BlockTagSpartan.TimeHist) &&
                                blockHeader.length >= 0 && blockHeader.length <= source.Length - source.Position)
                            {
                                byte[] cryptoBlock = new byte[blockHeader.length];
                                source.Read(cryptoBlock, 0, blockHeader.length);
                                BlockFooterSpartan_t blockFooter = source.ReadStruct<BlockFooterSpartan_t>();
                                

                                // A CRC or tag mismatch skips this block with an error note, but
                                // the loop goes on to the next header.
                                if (Crc.Crc16(0, cryptoBlock) == blockFooter.crc && blockHeader.starttag == TimeHistoryTag 
                                                                                 && blockFooter.endtag == TimeHistoryEndTag)
                                {
                                    MemoryStream blockStream = new MemoryStream(cryptoBlock);
                                    // V4 overhead is read in its own layout and copied field by
                                    // field into the V5 shape, so the rest of the method works on
                                    // a single type.
                                    if (blockVersion == SpartanFileBlockVersion.TimeHist4)
                                    {
                                        TimeHistoryBlockOverheadV4_t overheadV3 = blockStream.ReadStruct<TimeHistoryBlockOverheadV4_t>();
                                        overhead.blockTimeStamp = overheadV3.blockTimeStamp;
                                        overhead.tmsOffset = overheadV3.tmsOffset;
                                        overhead.startStopFlags = overheadV3.startStopFlags;
                                        overhead.period = overheadV3.period;
                                        overhead.metricEnabledFlags = overheadV3.metricEnabledFlags;
                                        overhead.metricEnabledFlags2 = overheadV3.metricEnabledFlags2;
                                        overhead.metricEnabledFlags3 = overheadV3.metricEnabledFlags3;
                                        overhead.metricEnabledFlags4 = overheadV3.metricEnabledFlags4;
                                        overhead.numRecords = overheadV3.numRecords;
                                    }
                                    else
                                    {
                                        overhead = blockStream.ReadStruct<TimeHistoryBlockOverheadV5_t>();
                                        // An integer stored in the float's bits reads as NaN or as
                                        // a tiny positive subnormal below 5e-40. Reading those
                                        // bits back as an int recovers the integer: the bit
                                        // pattern of 10 reads as about 1.4e-44 and becomes 10.0.
                                        if (float.IsNaN(overhead.period) || (overhead.period > 0 && overhead.period < 5e-40))
                                        {
                                            //This value should have been an integer
                                            unsafe
                                            {
                                                int i = *((int*)&overhead.period);
                                                overhead.period = i;
                                            }
                                        }
                                        // A negative period falls back to 0.1 s. A zero period is
                                        // reported as an error and replaced by 1, so the record
                                        // time step is never zero.
                                        if (overhead.period < 0)
                                        {
                                            overhead.period = 0.1f;
                                        }
                                        else if (overhead.period == 0)
                                        {
                                            result = ParseResult.ParseError;
                                            parseError = ParseError.TimeHistory;
                                            x21Record.Notes.Add(String.Format(Resources.GIDS_ERROR_IN_SECTION, BlockTagSpartan.TimeHist.GetLocalizedDisplayString()));
                                            overhead.period = 1;
                                        }
                                    }

                                    x21Record.ThPeriod = overhead.period;

                                    if (bFirstTH == false)
                                    {
                                        bFirstTH = true;
                                        // It is computed once, and every record in every later
                                        // block is deserialized with this stride.
                                        recordSize = CalculateRecordSize(overhead, blockVersion);

                                        // Each flag word is masked with a fixed set of fields
                                        // before it is stored on the record, so bits outside that
                                        // set are dropped.
                                        x21Record.TimeHistoryMetricFlags = overhead.metricEnabledFlags & TimeHistoryMetricFlags.SupportedFields;
                                        x21Record.TimeHistoryMetricFlags_B2 = overhead.metricEnabledFlags2 & TimeHistoryMetricFlags_B2.MeasurementMetrics;
										x21Record.TimeHistoryMetricFlags_B3 = overhead.metricEnabledFlags3 & TimeHistoryMetricFlags_B3.None;
										x21Record.TimeHistoryMetricFlags_B4 = overhead.metricEnabledFlags4 & TimeHistoryMetricFlags_B4.None;

                                    }

                                    double period = overhead.period;
                                    // Periods under one second count as high rate, which both the
                                    // metric mapping and the deserialization of each record take
                                    // into account.
                                    bool highRate = period < 1;

                                    {
                                        TimeHistoryEntry_t timeHistoryEntry = null;
                                        uint curRecord = 0;

                                        // The mapping is built only when the record has none yet,
                                        // so it follows the flags of the first block that reaches
                                        // this point.
                                        if(x21Record.MetricMetaMapping == null)
                                        {
                                            IList<X21MetricMeta> metricMetaMapping = TimeHistoryEntry_t.MapMetricData(overhead.metricEnabledFlags, overhead.metricEnabledFlags2, overhead.metricEnabledFlags3, overhead.metricEnabledFlags4, highRate, blockVersion);
                                            x21Record.MetricMetaMapping = metricMetaMapping;
                                        }
                                        

                                        // This is the absolute time in milliseconds: the block
                                        // timestamp in seconds, scaled by MilliPerSecond, plus the
                                        // block's millisecond offset. Each record steps forward
                                        // from it by the period expressed in milliseconds.
                                        long curTime = (long)overhead.blockTimeStamp * GalneRo.MilliPerSecond + overhead.tmsOffset;
                                        uint recordTmsOffset = (uint)(overhead.period * GalneRo.MilliPerSecond);

                                        // At most numRecords entries are read, because curRecord
                                        // is compared before it is incremented, and the loop stops
                                        // earlier if the block's bytes run out.
                                        while (blockStream.Position < blockStream.Length && curRecord++ < overhead.numRecords)
                                        {
                                            if (blockVersion == SpartanFileBlockVersion.TimeHist4)
                                            {
                                                // Each entry gets its whole seconds and the
                                                // millisecond remainder. The generic argument is
                                                // ushort for V4 and uint otherwise, matching the 2
                                                // or 4 flag bytes that CalculateRecordSize counts
                                                // for each version.
                                                uint tmsCalc = (uint)((curTime % GalneRo.MilliPerSecond));
                                                timeHistoryEntry = TimeHistoryEntry_t.Deserialize_v4<ushort>((uint)(curTime / GalneRo.MilliPerSecond), blockStream, x21Record.MetricMetaMapping, recordSize, highRate, tmsCalc);

                                            }
                                            else
                                            {
                                                uint tmsCalc = (uint)(curTime % GalneRo.MilliPerSecond);
                                                timeHistoryEntry = TimeHistoryEntry_t.Deserialize_v4<uint>((uint)(curTime / GalneRo.MilliPerSecond), blockStream, x21Record.MetricMetaMapping, recordSize, highRate, tmsCalc);
                                            }
                                            // T entry partials can result in offset more than full 1s (ex: curTime = 9999 + 10000 + (10000-9999))
                                            // keep updating the new offset with full stamp after we sent the partial stamp with offset.
                                            curTime += (long)(timeHistoryEntry.Flags.HasFlag(TimeHistoryFlags.PARTIAL) && recordTmsOffset > 0 ? (recordTmsOffset - (ulong)(curTime % recordTmsOffset)) : recordTmsOffset);

                                            // After a partial entry, the step above only reaches
                                            // the next multiple of the record step. With a step of
                                            // 500 and curTime % 500 equal to 200, curTime grows by
                                            // 300 instead of 500.
                                            if (timeHistoryEntry.Flags.HasFlag(TimeHistoryFlags.PAUSED))
                                            {
                                                if (!prevWasPaused)
                                                {
                                                    // only keep the first paused
                                                    // support scenario when paused recorded as last entry
                                                    prevWasPaused = true;
                                                    x21Record.TimeHistory.Add(timeHistoryEntry);
                                                }
                                            }
                                            else
                                            {
                                                // Any unpaused entry ends the paused run, so the
                                                // next paused entry is kept again.
                                                prevWasPaused = false;
                                                x21Record.TimeHistory.Add(timeHistoryEntry);
                                            }
                                        } // record count and EOS loop

                                        // Success needs a non-empty block; a later failing block
                                        // still overwrites it with ParseError.
                                        if (blockStream.Length > 0 &&
                                            blockStream.Position <= blockStream.Length)
                                        {
                                            result = ParseResult.Success;
                                        }
                                    }
                                }
                                else 
                                {
                                    result = ParseResult.ParseError;
                                    parseError = ParseError.TimeHistory;
                                    x21Record.Notes.Add(String.Format(Resources.GIDS_ERROR_IN_SECTION, BlockTagSpartan.TimeHist.GetLocalizedDisplayString()));
                                }
                            }
                            else
                            {
                                // A bad header or an out-of-range length is a hard error.
                                // PanicInTheParser, which can change manifestEntry through ref,
                                // decides whether to restart from its start offset; otherwise the
                                // walk stops.
                                result = ParseResult.ParseError;
                                parseError = ParseError.TimeHistory;
                                if (PanicInTheParser((int)source.Position, SpartanFileBlock.TimeHistory, source, ref manifestEntry)) // hard parse error, let's try to do a texture parse.
                                {
                                    // The loop bound still uses the original start position plus
                                    // the entry's current length.
                                    source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
                                    continue;
                                }
                                
                                break;


                            }
                        }
                    }
                }
            }
            return (result, parseError);
        }


        /// <summary>
        /// Returns the byte size of one time history record: the flag bytes (2 for V4, 4 otherwise)
        /// plus 2 bytes for each enabled metric bit, with octave band metrics widened to their bin
        /// counts. For example, a V5 block with three plain metrics gives 4 + 3 × 2 = 10.
        /// </summary>
        private int CalculateRecordSize(TimeHistoryBlockOverheadV5_t overhead, SpartanFileBlockVersion blockVersion)
        {
            int recordSize = 2; // default record size (metrics range from 8-16bit)
            int remainder = (blockVersion == SpartanFileBlockVersion.TimeHist4) ? 2 : 4; // Size of TimeHistoryFlags varies by block version
            
            // If anything in these loops throws, the exception is turned into a string and
            // dropped, and the size counted so far is kept; the band adjustments below still run.
            try
            {
                // The loop walks single bits from 1 up to the highest flag tagged with
                // DisplayStringAttribute. The i > 0 test ends the walk when the shift moves past
                // bit 31 and i wraps to 0.
                for (uint i = 1; i <= (uint)HighestValue<TimeHistoryMetricFlags, DisplayStringAttribute>.Get() && i > 0; i <<= 1)
                {
                    TimeHistoryMetricFlags val = (TimeHistoryMetricFlags)i;
                    if (overhead.metricEnabledFlags.HasFlag(val))
                    {
                        remainder += recordSize;
                    }
                }

                for (uint i = 1; i <= (uint)HighestValue<TimeHistoryMetricFlags_B2, DisplayStringAttribute>.Get() && i > 0; i <<= 1)
                {
                    TimeHistoryMetricFlags_B2 val = (TimeHistoryMetricFlags_B2)i;
                    if (overhead.metricEnabledFlags2.HasFlag(val))
                    {
                        remainder += recordSize;
                    }
                }

                for (uint i = 1; i <= (uint)HighestValue<TimeHistoryMetricFlags_B3, DisplayStringAttribute>.Get() && i > 0; i <<= 1)
                {
                    TimeHistoryMetricFlags_B3 val = (TimeHistoryMetricFlags_B3)i;
                    if (overhead.metricEnabledFlags3.HasFlag(val))
                    {
                        remainder += recordSize;
                    }
                }

                for (uint i = 1; i <= (uint)HighestValue<TimeHistoryMetricFlags_B4, DisplayStringAttribute>.Get() && i > 0; i <<= 1)
                {
                    TimeHistoryMetricFlags_B4 val = (TimeHistoryMetricFlags_B4)i;
                    if (overhead.metricEnabledFlags4.HasFlag(val))
                    {
                        remainder += recordSize;
                    }
                }
            }
            catch(Exception ex) { ex.ToFullExceptionString(); }

            // Each band flag replaces the single 2-byte slot counted for it above with one 2-byte
            // value per octave or third-octave bin.
            if (overhead.metricEnabledFlags.HasFlag(TimeHistoryMetricFlags.Oba11))
            {
                remainder -= recordSize;
                remainder += (ushort)recordSize * SpartanConstants.Num821OctaveBins;
            }
            if (overhead.metricEnabledFlags.HasFlag(TimeHistoryMetricFlags.Oba13))
            {
                remainder -= recordSize;
                remainder += (ushort)recordSize * SpartanConstants.Num821ThirdBins;
            }
            if (overhead.metricEnabledFlags.HasFlag(TimeHistoryMetricFlags.ObaOctaveMin))
            {
                remainder -= recordSize;
                remainder += (ushort)recordSize * SpartanConstants.Num821OctaveBins;
            }
            if (overhead.metricEnabledFlags.HasFlag(TimeHistoryMetricFlags.ObaOctaveMax))
            {
                remainder -= recordSize;
                remainder += (ushort)recordSize * SpartanConstants.Num821OctaveBins;
            }
            if (overhead.metricEnabledFlags.HasFlag(TimeHistoryMetricFlags.ObaThirdMin))
            {
                remainder -= recordSize;
                remainder += (ushort)recordSize * SpartanConstants.Num821ThirdBins;
            }
            if (overhead.metricEnabledFlags.HasFlag(TimeHistoryMetricFlags.ObaThirdMax))
            {
                remainder -= recordSize;
                remainder += (ushort)recordSize * SpartanConstants.Num821ThirdBins;
            }


            return remainder;
        }
    }
}
