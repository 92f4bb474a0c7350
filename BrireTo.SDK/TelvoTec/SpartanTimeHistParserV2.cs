/*
 * Reads one time-history section of a file, found through a manifest entry, into a SpartanRecord.
 * Parse decides whether the section opens with a file-info header or a block header, then walks
 * CRC-checked blocks up to the manifest length. Each payload's overhead gives a start time, a
 * record count, metric flags and a period code. GetSecondsFromPeriodEnum turns that code into the
 * spacing between entries. Entries are decoded with a metric mapping kept on the record, and runs
 * of paused entries are collapsed before they are appended to sr.TimeHistory.
 */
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
    [FileVersion(Version = SpartanFileBlockVersion.TimeHist2)]
    [FileSection(Section = SpartanFileBlock.TimeHistory)]
    [ComVisible(true)]
    public class SpartanTimeHistParserV2 : SpartanRecordParser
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
            // Each block overwrites result, so the returned pair reflects the last block read;
            // error is never reset to None once a block fails.
            ParseResult result = ParseResult.NoResult;
            ParseError error = ParseError.None;
            var sr = record as SpartanRecord;
            if (sr != null && manifestEntry.length > 0)
            {
                bool blockHeaderUsed = false;
                // The first bytes are read twice, as a block header and as a file-info header, so
                // either layout can be recognised.
                source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
                // This equals startOffset and bounds the block loop together with
                // manifestEntry.length.
                var startLocation = source.Position;
                var header = source.ReadStruct<BlockHeaderSpartan_t>();
                source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
                var fileInfoHeader = source.ReadStruct<FileInfoHeaderSpartan_t>();
                // A null name skips this check and falls through to the block-header test; on a
                // match the stream stays past the file-info header.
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
                        // The section is still parsed, but a note records the tag found, taken as
                        // starttag minus 730000000.
                        sr.Notes.Add(string.Format(Resources.GIDS_ERROR_BAD_HEADER, BlockTagSpartan.TimeHist.GetLocalizedDisplayString() + " File Header",
                                                                      ((BlockTagSpartan)(header.starttag - 730000000)).GetLocalizedDisplayString() + " Block Header"));
                        // Rewind so the loop reads this block header again as its first block.
                        source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
                    }
                }

                if (blockHeaderUsed)
                {
                    // Existing entries on the record are replaced.
                    sr.TimeHistory = new List<TimeHistoryEntry_t>();
                    // Kept across blocks so a paused run spanning two blocks is still collapsed to
                    // one entry.
                    bool is_paused = false;
                    while (source.Position < (startLocation + manifestEntry.length)) // Provides backward compatibility
                    {
                        header = source.ReadStruct<BlockHeaderSpartan_t>();

                        //verify that we have the proper file section
                        if (VerifyBlockHeader(header, sr, BlockTagSpartan.TimeHist) && header.length >= 0 && header.length <= source.Length - source.Position)
                        {
                            //copy the section of the file into a buffer
                            byte[] bytes = new byte[header.length];
                            // Short reads are retried until the buffer is full or the stream ends;
                            // unread bytes stay zero.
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

                            // The CRC-16 below covers the payload only, seeded with 0, and is
                            // checked together with the start and end tags.
                            var footer = source.ReadStruct<BlockFooterSpartan_t>();

                            //verify that this section was not corrupted
                            if (Crc.Crc16(0, bytes) == footer.crc && header.starttag == 730000007 && footer.endtag == -729999993)
                            {
                                //deserialize the data
                                var ms = new MemoryStream(bytes);
                                var overhead = ms.ReadStruct<TimeHistoryBlockOverhead_t>();

                                uint entry_number = 0;
                                // A local copy, because the loop may round it down to a multiple
                                // of the period.
                                uint blockTimeStamp = overhead.blockTimeStamp;
                                // Built from the first valid block's flags only; later blocks
                                // reuse it.
                                if (sr.MetricMetaMapping == null)
                                {
                                    var mapping = TimeHistoryEntry_t.MapMetricData(overhead.metricEnabledFlags,
                                                                               TimeHistoryMetricFlags_B2.None,
                                                                               TimeHistoryMetricFlags_B3.None,
                                                                               TimeHistoryMetricFlags_B4.None,
                                                                               false,
                                                                               SpartanFileBlockVersion.TimeHist2);
                                    sr.MetricMetaMapping = mapping;
                                }
                                else
                                {
                                    //we got metric map from previous section
                                }

                                // Stops at the end of the buffer or after numRecords entries;
                                // entry_number is 1-based inside the body.
                                while (ms.Position < ms.Length && entry_number++ < overhead.numRecords)
                                {
                                    uint period = GetSecondsFromPeriodEnum(overhead.period);
                                    // Entries are spaced by the period: with blockTimeStamp 900
                                    // and a 15-second period, the third entry gets 900 + 15 * 2 =
                                    // 930; record.MetricMetaMapping is read through the interface.
                                    var deserialized_data = TimeHistoryEntry_t.Deserialize_v2(blockTimeStamp + (period * (entry_number - 1)), ms, record.MetricMetaMapping, overhead.metricEnabledFlags);
                                    // Set on every entry, so the flags of the last good block win,
                                    // masked to SupportedFields.
                                    sr.TimeHistoryMetricFlags = overhead.metricEnabledFlags & TimeHistoryMetricFlags.SupportedFields; // I think we want the same overhead for each TH Block
                                    sr.ThPeriod = period;

                                    // Backwards Compatibility with TimeHist File: 
                                    if (blockTimeStamp % period != 0) 
                                    {
                                        // Rounds the start down to a multiple of the period, e.g.
                                        // 1003 % 5 = 3 gives 1000; this runs after the first entry
                                        // is built, so that entry uses 1003 and the next gets 1000
                                        // + 5 = 1005.
                                        blockTimeStamp -= blockTimeStamp % period;
                                    }
                                    // Only the first of consecutive paused entries is kept; an
                                    // unpaused entry ends the run and is always kept.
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

                                // Any non-empty payload marks success, even if it held no records.
                                if (ms.Length > 0 && ms.Position <= ms.Length)
                                {
                                    //we got something from this section
                                    result = ParseResult.Success;
                                }
                            }
                            else // error check and crc
                            {
                                // Only this block is dropped; the stream is already past its
                                // footer, so the loop goes on with the next one.
                                result = ParseResult.ParseError;
                                error = ParseError.TimeHistory;
                                sr.Notes.Add(string.Format(Resources.GIDS_ERROR_IN_SECTION, BlockTagSpartan.TimeHist.GetLocalizedDisplayString()));
                            }
                        }
                        else // Block verify
                        {
                            result = ParseResult.ParseError;
                            error = ParseError.TimeHistory;
                            // On true the stream returns to the startOffset of the manifest entry,
                            // which was passed by ref; on false parsing stops.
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
        /// <summary>
        /// Converts the overhead's period code to seconds; DTH_PERIOD_1S and any code not listed
        /// give 1, so the modulo and multiply in Parse never use a zero period.
        /// </summary>
        private uint GetSecondsFromPeriodEnum(short periodEnum)
        {
            uint retVal = 1;
            switch ((DosTimeHistPeriod_t)periodEnum)
            {
                case DosTimeHistPeriod_t.DTH_PERIOD_5S:
                    retVal = 5;
                    break;
                case DosTimeHistPeriod_t.DTH_PERIOD_15S:
                    retVal = 15;
                    break;
                case DosTimeHistPeriod_t.DTH_PERIOD_30S:
                    retVal = 30;
                    break;
                case DosTimeHistPeriod_t.DTH_PERIOD_60S:
                    retVal = 60;
                    break;
                case DosTimeHistPeriod_t.DTH_PERIOD_1S:
                default:
                break;
            }
            return retVal;
        }
    }
}
