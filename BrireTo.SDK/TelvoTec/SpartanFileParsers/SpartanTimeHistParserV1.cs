/*
 * Reads the time-history section of a Spartan file into record.TimeHistory, working only when the
 * record is a SpartanRecord. The entry should begin with a "TIMEHIST" file header carrying a fixed
 * tag. If it does not, but a valid block header sits at the start offset, parsing goes ahead from
 * there and a bad-header issue is recorded. The section is then read as a run of blocks, each a
 * header, payload and footer. Each payload starts with an overhead struct that gives the metric
 * flags, the starting timestamp and the record count. Runs of consecutive paused entries keep only
 * their first entry. An invalid block adds an issue and then either stops the loop or resumes
 * where PanicInTheParser points.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDStrings.Properties;
using BrireTo.SDK.TelvoTec.Utilities;

namespace BrireTo.SDK.TelvoTec.SpartanFileParsers
{
    [FileVersion(Version = SpartanFileBlockVersion.TimeHist1)]
    [FileSection(Section = SpartanFileBlock.TimeHistory)]
    public class SpartanTimeHistParserV1 : SpartanRecordParser
    {
        public override (ParseResult, ParseError) Parse(Stream source, SpartanFileBlockVersion blockVersion, ManifestEntrySpartan_t manifestEntry, ISpartanRecord record)
        {
            var result = ParseResult.NoResult;
            var error = ParseError.None;
            // If the record is not a SpartanRecord or the entry is empty, the method returns
            // NoResult and does nothing.
            if (record is SpartanRecord recordLegacy && manifestEntry.length > 0)
            {
                var foundTimeHist = false;
                source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
                var startPos = source.Position;
                // The same starting bytes are read first as a block header and then, after a
                // rewind, as a file header. This lets the code accept either layout.
                var blockHeader = source.ReadStruct<BlockHeaderSpartan_t>();
                source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
                var fileHeader = source.ReadStruct<FileInfoHeaderSpartan_t>();
                if (fileHeader.name.StartsWith("TIMEHIST") && fileHeader.tag == 730000007)
                {
                    foundTimeHist = true;
                }
                else
                {
                    var (blockHeaderValid, issue) = VerifyBlockHeader(blockHeader, recordLegacy, BlockTagSpartan.TimeHist);
                    if (blockHeaderValid)
                    {
                        foundTimeHist = true;
                        // The block header's start tag minus 730000000 is cast to BlockTagSpartan
                        // only to name the block in the issue text.
                        recordLegacy.Issues.Add(string.Format(Resources.GIDS_ERROR_BAD_HEADER, $"{BlockTagSpartan.TimeHist.GetLocalizedDisplayString()} File Header", $"{((BlockTagSpartan)(blockHeader.starttag - 730000000)).GetLocalizedDisplayString()} Block Header"));
                        // This rewinds to the entry start because there is no file header to skip,
                        // so the loop reads this same block header first.
                        source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
                    }
                    else
                    {
                        // foundTimeHist stays false, so the method returns NoResult with only this
                        // issue recorded.
                        recordLegacy.Issues.Add(issue);
                    }
                }

                if (foundTimeHist)
                {
                    recordLegacy.TimeHistory = new List<TimeHistoryEntry_t>();
                    var lastEntryWasPause = false;
                    var twa3Index = 0;
                    var twa5Index = 0;
                    // The bound is fixed at the entry's start plus its length and does not change
                    // if PanicInTheParser moves the stream.
                    while (source.Position < startPos + manifestEntry.length)
                    {
                        blockHeader = source.ReadStruct<BlockHeaderSpartan_t>();
                        var (blockHeaderValid, issue) = VerifyBlockHeader(blockHeader, recordLegacy, BlockTagSpartan.TimeHist);
                        // A negative length, or one larger than the rest of the stream, is turned
                        // into a section error before the buffer is allocated.
                        if (blockHeaderValid && (blockHeader.length < 0 || blockHeader.length > source.Length - source.Position))
                        {
                            blockHeaderValid = false;
                            issue = string.Format(Resources.GIDS_ERROR_IN_SECTION, BlockTagSpartan.TimeHist.GetLocalizedDisplayString());
                        }
                        if (blockHeaderValid)
                        {
                            var blockData = new byte[blockHeader.length];
                            source.Read(blockData, 0, blockHeader.length);
                            var blockFooter = source.ReadStruct<BlockFooterSpartan_t>();
                            // A block is accepted only when the payload's CRC-16 (seed 0) matches
                            // the footer and both tags equal their fixed values.
                            if (Crc.Crc16(0, blockData) == blockFooter.crc && blockHeader.starttag == 730000007 && blockFooter.endtag == -729999993)
                            {
                                var mem = new MemoryStream(blockData);
                                var tHistOverhead = mem.ReadStruct<TimeHistoryBlockOverhead_t>();
                                uint i = 0;
                                // The metric mapping is built once, from the first accepted
                                // block's flags. The TWA3 and TWA5 positions are looked up in it,
                                // and FindIndex gives -1 when a metric is absent.
                                if (recordLegacy.MetricMetaMapping == null)
                                {
                                    var profile = TimeHistoryEntry_t.MapMetricData(tHistOverhead.metricEnabledFlags, TimeHistoryMetricFlags_B2.None, TimeHistoryMetricFlags_B3.None, TimeHistoryMetricFlags_B4.None, false);
                                    recordLegacy.MetricMetaMapping = profile;
                                    twa3Index = profile.FindIndex(m => m.Id == MetricId.TWA3);
                                    twa5Index = profile.FindIndex(m => m.Id == MetricId.TWA5);
                                }

                                // The stored flags are masked to the supported fields and
                                // rewritten on every block, so the last accepted block sets them.
                                recordLegacy.TimeHistoryMetricFlags = tHistOverhead.metricEnabledFlags & TimeHistoryMetricFlags.SupportedFields;
                                // Because of the post-increment, i is 1-based inside the body.
                                // With blockTimeStamp 1000 and numRecords 3, the entries get
                                // timestamps 1000, 1001 and 1002, and fewer if the payload runs
                                // out first.
                                while (mem.Position < mem.Length && i++ < tHistOverhead.numRecords)
                                {
                                    var entry = TimeHistoryEntry_t.Deserialize_v1(tHistOverhead.blockTimeStamp + i - 1U, mem, recordLegacy.MetricMetaMapping);
                                    SwapTwaOn730DueToThemBeingBackwards(record, entry, twa3Index, twa5Index);
                                    // Only the first entry of a paused run is kept, and
                                    // lastEntryWasPause carries over between blocks. For example,
                                    // the entries P, P, N, P are stored as P, N, P.
                                    if (entry.Flags.HasFlag(TimeHistoryFlags.PAUSED))
                                    {
                                        if (!lastEntryWasPause)
                                        {
                                            lastEntryWasPause = true;
                                            recordLegacy.TimeHistory.Add(entry);
                                        }
                                    }
                                    else
                                    {
                                        lastEntryWasPause = false;
                                        recordLegacy.TimeHistory.Add(entry);
                                    }
                                }
                                // A later accepted block sets Success even after an earlier
                                // failure, while error keeps any TimeHistory value already
                                // assigned.
                                if (mem.Length > 0 && mem.Position <= mem.Length)
                                {
                                    result = ParseResult.Success;
                                }
                            }
                            else
                            {
                                result = ParseResult.ParseError;
                                recordLegacy.Issues.Add(string.Format(Resources.GIDS_ERROR_IN_SECTION, BlockTagSpartan.TimeHist.GetLocalizedDisplayString()));
                                error = ParseError.TimeHistory;
                            }
                        }
                        else
                        {
                            record.Issues.Add(issue);
                            result = ParseResult.ParseError;
                            error = ParseError.TimeHistory;
                            // When PanicInTheParser returns false, the loop stops. Otherwise
                            // reading continues from the start offset of the entry it updated.
                            if (!PanicInTheParser((int)source.Position, SpartanFileBlock.TimeHistory, source, ref manifestEntry))
                            {
                                break;
                            }
                            source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
                            // Don't break
                        }
                    }
                }
            }
            return (result, error);
        }
    }
}
