using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LDStrings.Properties;
using BrireTo.SDK.TelvoTec.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace BrireTo.SDK.TelvoTec
{
    /// <summary>
    /// Parser for the TimeHistory information
    /// </summary>
    [FileVersion(Version = SpartanFileBlockVersion.TimeHist3)]
    [FileSection(Section = SpartanFileBlock.TimeHistory)]
    [ComVisible(true)]
    public class SpartanTimeHistParserV3 : SpartanRecordParser
    {
        //DNT_Start
        /// <summary>
        /// Parses the TimeHistory
        /// </summary>
        /// <param name="source">Stream to read from</param>
        /// <param name="blockVersion">The version of the file the parser will read from</param>
        /// <param name="manifestEntry">ManifestEntry to gather file location information from</param>
        /// <param name="record">Record to store parsed information to</param>
        /// <returns></returns>
        public override (ParseResult, ParseError) Parse(Stream source, SpartanFileBlockVersion blockVersion, ManifestEntrySpartan_t manifestEntry, ISpartanRecord record)
        {
            ParseResult result = ParseResult.NoResult;
            ParseError error = ParseError.None;
            var sr = record as SpartanRecord;
            if (sr != null && manifestEntry.length > 0)
            {
                bool blockHeaderUsed = false;
                source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
                var startLocation = source.Position;
                var header = source.ReadStruct<BlockHeaderSpartan_t>();
                source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
                var fileInfoHeader = source.ReadStruct<FileInfoHeaderSpartan_t>();
                if (fileInfoHeader.name != null && fileInfoHeader.name.StartsWith("TIMEHIST") && fileInfoHeader.tag == 730000007)
                {
                    blockHeaderUsed = true;// the 720 and 770 have a file info header that is the same length as a block header
                }
                else
                {
                    //verify that we have the proper file section
                    if (VerifyBlockHeader(header, sr, BlockTagSpartan.TimeHist))
                    {
                        blockHeaderUsed = true;
                        sr.Notes.Add(string.Format(Resources.GIDS_ERROR_BAD_HEADER, BlockTagSpartan.TimeHist.GetLocalizedDisplayString() + " File Header",
                                                                      ((BlockTagSpartan)(header.starttag - 730000000)).GetLocalizedDisplayString() + " Block Header"));
                        source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
                    }
                }

                if (blockHeaderUsed)
                {
                    // Time history from an earlier parse is replaced. The pause state carries
                    // across blocks.
                    sr.TimeHistory = new List<TimeHistoryEntry_t>();
                    bool is_paused = false;
                    // what type of profile, and at what step is the metric in?
                    bool usePeriodSetting = LDConvert.GetMeterTypeFromModel(sr.Model).Is730();
                    sr.UsesTimeHistoryPeriodEnum = usePeriodSetting;
                    
                    // ThPeriod is reset so that a failed parse does not leave a value from an
                    // earlier record.
                    sr.ThPeriod = default;
                    while (source.Position < (startLocation + manifestEntry.length)) // Provides backward compatibility
                    {
                        header = source.ReadStruct<BlockHeaderSpartan_t>();

                        //verify that we have the proper file section
                        if (VerifyBlockHeader(header, sr, BlockTagSpartan.TimeHist) && header.length >= 0 && header.length <= source.Length - source.Position)
                        {
                            //copy the section of the file into a buffer
                            byte[] bytes = new byte[header.length];
                            // Read may return fewer bytes than asked, so this loop keeps reading
                            // until the buffer is full or the stream returns zero bytes.
                            int bytesRead = 0;
                            while (bytesRead < bytes.Length)
                            {
                                int n = source.Read(bytes, bytesRead, bytes.Length - bytesRead);
                                if (n <= 0)
                                {
                                    break;
                                }
                                bytesRead += n;
                            }

                            // After a short read, this footer comes from the wrong position, so
                            // the CRC and end tag check below rejects the block.
                            var footer = source.ReadStruct<BlockFooterSpartan_t>();

                            //verify that this section was not corrupted
                            if (Crc.Crc16(0, bytes) == footer.crc && header.starttag == 730000007 && footer.endtag == -729999993)
                            {
                                //deserialize the data
                                var ms = new MemoryStream(bytes);
                                var overhead = ms.ReadStruct<TimeHistoryBlockOverhead_t>();

                                uint entry_number = 0;
                                uint blockTimeStamp = overhead.blockTimeStamp;

                                //5024 is fixed, actual entry is 20 byte value
                                //600888 is the metric enabled flags (indicating 4 bytes), plus 4 possible values in the allergen params, resulting in another 4*4 value. == 24 bytes
                                //004397 is the OBA Workbook, which should be considered as though it were Plus, 4 bytes plus 11*2 == 26 bytes
                                //213085 is the OBA 1/3 Workbook, becomes 56 bytes
                                //228509 is the same as 213085 plus the OBA 11 Workbook == 18 more bytes
                                //004073 is the same as 228509, minus ALL OBA and not ALL_DETAIL, which gives 11*2 == 22 bytes
                                int entry_size_offset = 2; // base entry
                                // The loop walks single bits up to the highest defined flag value.
                                // The bit > 0 test ends the loop if the shift overflows to zero.
                                for (uint bit = 1; bit <= (uint)HighestValue<TimeHistoryMetricFlags, DisplayStringAttribute>.Get() && bit > 0; bit <<= 1)
                                {
                                    //for each bit set, you add 2
                                    if (overhead.metricEnabledFlags.HasFlag((TimeHistoryMetricFlags)bit))
                                    {
                                        entry_size_offset += 2;
                                    }
                                }


                                // Special cases, where the above cases dosn't work out
                                //Allergen Params:
                                // + 12 bytes (already included)
                                //OBA Octaves: ( be careful with OBA 1/3, it's a separate case )
                                if (overhead.metricEnabledFlags.HasFlag(TimeHistoryMetricFlags.Oba11))
                                {
                                    // Subtract 2 bytes (Note the structure we use already contains Oba11)
                                    entry_size_offset -= 2;

                                    // Add NumOct*2
                                    entry_size_offset += (int)(2 * SpartanConstants.Num821OctaveBins);
                                }
                                //OBA Third Octaves:
                                if (overhead.metricEnabledFlags.HasFlag(TimeHistoryMetricFlags.Oba13))
                                {
                                    // The Oba13 flag bit was counted as 2 bytes above. That is
                                    // replaced here by 2 bytes for each third-octave bin.
                                    entry_size_offset -= 2;

                                    // Add NumOct*2
                                    entry_size_offset += (int)(2 * SpartanConstants.Num821ThirdBins);
                                }

                                sr.TimeHistoryMetricFlags = overhead.metricEnabledFlags & TimeHistoryMetricFlags.SupportedFields; // I think we want the same overhead for each TH Block

                                //5024 -> 730, X222, 
                                //730 has the period seconds populated, but we don't need it. We're just gonna have the period as whatever's in the MaskCModel.
                                //According to the ICD, the X222 Period has garbage, and also doesn't have the Period Seconds populated.
                                if (usePeriodSetting)
                                {
                                    // This overwrites the block's period with the record setting,
                                    // so the value stored in the file is ignored for this meter
                                    // type.
                                    overhead.period = (short)sr.GetTimeHistoryPeriod();
                                }

                                // A period of zero becomes 1, so the modulo and multiply below
                                // never use zero. A negative period uses its magnitude.
                                uint period = (uint)(overhead.period == 0 ? 1 : Math.Abs((int)overhead.period));
                                sr.ThPeriod = (float)period;
                                if (sr.MetricMetaMapping == null)
                                {
                                    // A negative period is passed on as a flag to MapMetricData.
                                    // The mapping is built once, from the first good block.
                                    var mapping = TimeHistoryEntry_t.MapMetricData(overhead.metricEnabledFlags,
                                                                               TimeHistoryMetricFlags_B2.None,
                                                                               TimeHistoryMetricFlags_B3.None,
                                                                               TimeHistoryMetricFlags_B4.None,
                                                                               overhead.period < 0,
                                                                               _fileVersion);
                                    sr.MetricMetaMapping = mapping;
                                }
                                else
                                {
                                    //we got metric map from previous section
                                }

                                while (ms.Position < ms.Length && entry_number++ < overhead.numRecords)
                                {
                                    // The timestamp is the block start plus (entry_number - 1)
                                    // times the period. The first entry uses the raw start time,
                                    // and later entries use the aligned one.
                                    var deserialized_data = TimeHistoryEntry_t.Deserialize_v3(blockTimeStamp + (period * (entry_number - 1)), ms, sr.MetricMetaMapping, overhead.metricEnabledFlags, entry_size_offset);

                                    // Backwards Compatibility with TimeHist File: 
                                    if (blockTimeStamp % period != 0)
                                    {
                                        // This rounds the start time down to a multiple of the
                                        // period. For example, 1007 with a 5 s period becomes
                                        // 1005.
                                        blockTimeStamp -= blockTimeStamp % period;
                                    }
                                    // Of consecutive paused entries, only the first is kept. A
                                    // non-paused entry resets this state.
                                    if (deserialized_data.Flags.HasFlag(TimeHistoryFlags.PAUSED))
                                    {
                                        if (is_paused == false)
                                        {
                                            is_paused = true;
                                            sr.TimeHistory.Add(deserialized_data);
                                        }
                                    }
                                    else
                                    {
                                        is_paused = false;
                                        sr.TimeHistory.Add(deserialized_data);
                                    }
                                }

                                // Any verified block sets Success, even one with zero records.
                                if (ms.Length > 0 && ms.Position <= ms.Length)
                                {
                                    //we got something from this section
                                    result = ParseResult.Success;
                                }
                            }
                            else // error check and crc
                            {
                                result = ParseResult.ParseError;
                                error = ParseError.TimeHistory;
                                sr.Notes.Add(string.Format(Resources.GIDS_ERROR_IN_SECTION, BlockTagSpartan.TimeHist.GetLocalizedDisplayString()));
                            }
                        }
                        else // Block verify
                        {
                            result = ParseResult.ParseError;
                            error = ParseError.TimeHistory;
                            // PanicInTheParser may change manifestEntry. If it says to go on,
                            // reading restarts at the new start offset.
                            if (!PanicInTheParser((int)source.Position, SpartanFileBlock.TimeHistory, source, ref manifestEntry))
                            {
                                break;
                            }
                            else // go to the start of the section
                            {
                                source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
                            }
                        }
                    }
                }
            }
            return (result, error);
        }
        
        // Some of the membership functions we're using need more detailed information than the record type carries, so we're storing it here.
        private SpartanFileBlockVersion _fileVersion = SpartanFileBlockVersion.TimeHist3; 
    }
}
