/*
 * Reads one time-history section of a file, found through a manifest entry, into a SpartanRecord.
 * Parse first works out whether the section opens with a file-info header or a block header. It
 * then walks consecutive blocks up to the manifest length. Each block is a header, a payload and a
 * footer with a CRC. A payload holds an overhead struct followed by one-second entries, which are
 * decoded with a metric mapping kept on the record and appended to sr.TimeHistory, with runs of
 * paused entries collapsed.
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
    [FileVersion(Version = SpartanFileBlockVersion.TimeHist1)]
    [FileSection(Section = SpartanFileBlock.TimeHistory)]
    [ComVisible(true)]
    public class SpartanTimeHistParserV1 : SpartanRecordParser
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
            // result stays NoResult if the record is not a SpartanRecord or the manifest length is
            // not positive; once blocks are read, each block overwrites result, but error is never
            // reset to None after a failure.
            ParseResult result = ParseResult.NoResult;
            ParseError error = ParseError.None;
            var sr = record as SpartanRecord;
            if (sr != null && manifestEntry.length > 0)
            {
                bool blockHeaderUsed = false;
                // The same start offset is read twice, once as a block header and once as a
                // file-info header, so both layouts of the first bytes can be tested.
                source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
                // startLocation equals startOffset and, with manifestEntry.length, bounds the
                // block loop below.
                var startLocation = source.Position;
                var header = source.ReadStruct<BlockHeaderSpartan_t>();
                source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
                var fileInfoHeader = source.ReadStruct<FileInfoHeaderSpartan_t>();
                // On a match the stream is left just past the file-info header, so the loop's
                // first read is the header of the first real block.
                if (fileInfoHeader.name.StartsWith("TIMEHIST") && fileInfoHeader.tag == 730000007)
                {
                    blockHeaderUsed = true;// the 720 and 770 have a file info header that is the same length as a block header
                }
                else
                {
                    //verify that we have the proper file section
                    if (VerifyBlockHeader(header, sr, BlockTagSpartan.TimeHist))
                    {
                        blockHeaderUsed = true;
                        // Parsing still goes ahead, but a note records that a block header was
                        // found where a file-info header was expected, naming the tag found by
                        // subtracting 730000000 from starttag.
                        sr.Notes.Add(string.Format(Resources.GIDS_ERROR_BAD_HEADER, BlockTagSpartan.TimeHist.GetLocalizedDisplayString() + " File Header",
                                                                      ((BlockTagSpartan)(header.starttag - 730000000)).GetLocalizedDisplayString() + " Block Header"));
                        // Rewind so the loop rereads this block header as its first block.
                        source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
                    }
                }

                if (blockHeaderUsed)
                {
                    // Any entries already on the record are replaced, not appended to.
                    sr.TimeHistory = new List<TimeHistoryEntry_t>();
                    // Declared outside the block loop, so a paused run that continues into the
                    // next block is still collapsed.
                    bool is_paused = false;
                    while (source.Position < (startLocation + manifestEntry.length)) // Provides backward compatibility
                    {
                        header = source.ReadStruct<BlockHeaderSpartan_t>();

                        //verify that we have the proper file section
                        if (VerifyBlockHeader(header, sr, BlockTagSpartan.TimeHist) && header.length >= 0 && header.length <= source.Length - source.Position)
                        {
                            //copy the section of the file into a buffer
                            byte[] bytes = new byte[header.length];
                            // Short reads are retried; if the stream ends early the loop stops and
                            // the unread bytes stay zero.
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

                            // The footer follows the payload directly; its crc must equal a CRC-16
                            // over the payload alone, seeded with 0, and both tags must equal
                            // fixed values.
                            var footer = source.ReadStruct<BlockFooterSpartan_t>();

                            //verify that this section was not corrupted
                            if (Crc.Crc16(0, bytes) == footer.crc && header.starttag == 730000007 && footer.endtag == -729999993)
                            {
                                //deserialize the data
                                var ms = new MemoryStream(bytes);
                                var overhead = ms.ReadStruct<TimeHistoryBlockOverhead_t>();

                                // Counts entries within this block only; it restarts at zero for
                                // every block.
                                uint entry_number = 0;
                                // The mapping is built once, from the first valid block's flags,
                                // and every later block reuses it.
                                if (sr.MetricMetaMapping == null)
                                {
                                    var mapping = TimeHistoryEntry_t.MapMetricData(overhead.metricEnabledFlags,
                                                                               TimeHistoryMetricFlags_B2.None,
                                                                               TimeHistoryMetricFlags_B3.None,
                                                                               TimeHistoryMetricFlags_B4.None,
                                                                               false,
                                                                               SpartanFileBlockVersion.TimeHist1); // Records are packed tightly
                                    sr.MetricMetaMapping = mapping;
                                }
                                // Set again for each block, so the flags of the last good block
                                // win, masked to SupportedFields.
                                sr.TimeHistoryMetricFlags = overhead.metricEnabledFlags & TimeHistoryMetricFlags.SupportedFields; // I think we want the same overhead for each TH Block
                                // Stops when the buffer runs out or numRecords entries are read,
                                // whichever is first; the post-increment makes entry_number
                                // 1-based inside the body.
                                while (ms.Position < ms.Length && entry_number++ < overhead.numRecords)
                                {
                                    // Entries are one second apart: with blockTimeStamp 1000 the
                                    // third entry gets 1000 + 3 - 1 = 1002.
                                    var deserialized_data = TimeHistoryEntry_t.Deserialize_v1(overhead.blockTimeStamp + entry_number - 1, ms, sr.MetricMetaMapping);
                                    // Only the first of consecutive paused entries is kept: flags
                                    // paused, paused, running, paused keep entries 1, 3 and 4.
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

                                // Any block with a non-empty payload counts as success, even one
                                // holding zero records.
                                if (ms.Length > 0 && ms.Position <= ms.Length)
                                {
                                    //we got something from this section
                                    result = ParseResult.Success;
                                }
                            }
                            else // error check and crc
                            {
                                // Only this block is skipped; the stream is already past its
                                // footer, so the next pass reads the following block.
                                result = ParseResult.ParseError;
                                sr.Notes.Add(string.Format(Resources.GIDS_ERROR_IN_SECTION, BlockTagSpartan.TimeHist.GetLocalizedDisplayString()));
                                error = ParseError.TimeHistory;
                            }
                        }
                        else // Block verify
                        {
                            result = ParseResult.ParseError;
                            error = ParseError.TimeHistory;
                            // The manifest entry is passed by ref; on true the stream goes back to
                            // its startOffset as it now stands, on false the loop ends with the
                            // error already set.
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
    }
}
