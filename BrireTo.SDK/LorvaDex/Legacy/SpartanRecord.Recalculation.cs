/*
 * Rebuilds the record's modified overall summary (ModOverallData) from a range of time-history
 * rows, and exposes edit bands and markers as JSON. RecalculateModifiedSection zeroes the
 * summary's dose accumulators, detectors and counters, then walks the rows in the range, skips
 * excluded, paused and stop rows, and folds each remaining row into detectors 0, 1 and 2 (the A, C
 * and Z levels) and, when dose is supported, into four dose channels. Only after that does it
 * assign the summary back. FillEditBandsArray, and so GetEditBands, rebuilds the edit band cache
 * and then recalculates the whole history. RoundToNearestTimeHistorySample snaps a date to the
 * sample grid, and InsertMin and InsertMax write one formatted level and its time into a JObject
 * when that metric's flag is set.
 */
using BrireTo.SDK.LorvaDex.Base;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.MetaData;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    public partial class SpartanRecord : LDRecordBase<SpartanMetaRecord>, ISpartanRecord
    {
        #region Public Methods

        /// <summary>
        /// startIndex is inclusive and used as given, while stopIndex is exclusive; a stopIndex of
        /// zero or less, or one past the row count, means "to the end", so (0, 0) covers the whole
        /// history.
        /// </summary>
        public void RecalculateModifiedSection(int startIndex = 0, int stopIndex = 0)
        {
            if (stopIndex <= 0 || stopIndex > TimeHistory.Count)
            {
                stopIndex = TimeHistory.Count;
            }
            // All work is done on this local, which is assigned back to ModOverallData only at the
            // end of the method.
            var overall = ModOverallData;
            bool overloadStarted = false;
            uint lastTimestamp = 0;
            // Per-channel dose settings are read once before the loop; a disabled threshold is
            // passed on as 0.
            var dose_enable = new bool[SpartanConstants.DoseChannels];
            var exchange_rate = new int[SpartanConstants.DoseChannels];
            var threshold = new float[SpartanConstants.DoseChannels];
            for (int x = 0; x < SpartanConstants.DoseChannels; x++)
            {
                dose_enable[x] = DoseCriteria[x].ThresholdEnabled;
                exchange_rate[x] = (int)DoseCriteria[x].ExchangeRate;
                threshold[x] = dose_enable[x] ? DoseCriteria[x].ThresholdLevel : 0f;
            }
            // normalDurationPeriod is the length of one full row; partial rows may use less, and
            // bump, motion and overload time always add this full value.
            var normalDurationPeriod = GetDurationPeriod(MeasSettings.TimeHistoryPeriod);

            // The first recalculation seeds the summary from OverallData; ToArray gives the
            // summary its own detector array, and the dose array is created fresh.
            if (overall.overallData.detectors == null)
            {
                overall.overallData = OverallData;
                overall.overallData.detectors = OverallData.detectors.ToArray();
                overall.overallData.twa = new Twa_t[SpartanConstants.DoseChannels];
            }

            // Every dose channel is cleared so the result reflects only the requested range.
            for (int x = 0; x < SpartanConstants.DoseChannels; x++)
            {
                overall.overallData.twa[x].count = 0;
                overall.overallData.twa[x].time = 0;
                overall.overallData.twa[x].dose = 0;
                overall.overallData.twa[x].dosefract = 0;
                overall.overallData.twa[x].level = 0;
            }

            // The reset is bounded by the array length, but the accumulation below indexes
            // detectors 0, 1 and 2 directly, so three detectors are expected.
            for (int d = 0; d <= 2; d++)
            {
                if (d >= overall.overallData.detectors.Length)
                {
                    break;
                }
                ResetDetector(ref overall.overallData.detectors[d]);
            }

            overall.overallData.overallBumpCount = 0;
            overall.overallData.overallCount = 0;
            overall.runtime = 0;
            overall.overallData.overallMotionCount = 0;
            overall.overallData.overallFlags = 0;
            overall.overallData.overloadCount = 0;
            overall.overallData.overloadDuration = 0;

            // A startTime of 0 marks "not yet set" for the loop below, which fills it from the
            // first row it counts.
            overall.overallData.startTime = 0;
            overall.overallData.stopTime = 0;

            // An empty or inverted range leaves the summary fully zeroed, including startTime and
            // stopTime.
            if (stopIndex > startIndex)
            {
                // Totals are kept as doubles and truncated to UInt32 only once, after the loop.
                double bump_count = 0;
                double motion_count = 0;
                double overload_count = 0;
                double duration_count = 0;
                for (int x = startIndex; x < stopIndex; x++)
                {
                    var th = TimeHistory[x];
                    // Excluded or paused rows end an overload run, because of the else branch
                    // below; STOP rows are skipped without ending one.
                    if (!th.exclude && !th.Flags.HasFlag(TimeHistoryFlags.PAUSED))
                    {
                        if (!th.Flags.HasFlag(TimeHistoryFlags.STOP))
                        {
                            float sampleDuration = normalDurationPeriod;
                            // A partial row does not span a full period, so its weight is derived
                            // from the timestamps around it.
                            if (th.Flags.HasFlag(TimeHistoryFlags.PARTIAL))
                            {
                                if (th.Flags.HasFlag(TimeHistoryFlags.START))
                                {
                                    // A partial start row followed by another row in range lasts
                                    // until that row, e.g. timestamps 125 and 180 give 55.
                                    if (x < stopIndex - 1)
                                    {
                                        sampleDuration = TimeHistory[x + 1].Timestamp - th.Timestamp;
                                    }
                                    else
                                    {
                                        // For the last row in range, the weight is what remains to
                                        // the next period boundary: with period 60 and timestamp
                                        // 125 it is 60 - 5 = 55.
                                        sampleDuration = (int)(sampleDuration - (th.Timestamp % sampleDuration));
                                    }
                                }
                                else
                                {
                                    // IndexOf searches the whole history, so the next row may lie
                                    // beyond stopIndex; its timestamp modulo the period is the
                                    // covered part, e.g. 190 % 60 = 10. On the final row of the
                                    // history, the full period is kept.
                                    int i = TimeHistory.IndexOf(th) + 1;
                                    if (i < TimeHistory.Count)
                                    {
                                        sampleDuration = (int)(TimeHistory[i].Timestamp % sampleDuration);
                                    }
                                }
                                // Run time for a partial row is the gap to the next row in range;
                                // a partial row at the end of the range adds no run time.
                                if (x < stopIndex - 1)
                                {
                                    duration_count += TimeHistory[x + 1].Timestamp - th.Timestamp;
                                }
                            }
                            else
                            {
                                duration_count += normalDurationPeriod;
                            }
                            // A730 - dose; A700(C)/A700A(C)/ with FEATURE_DOSE
                            if (MeterType.Is730() || Options[0].HasFlag(SpartanOption.Dose))
                            {
                                // Four channels are read here, so the per-channel arrays must hold
                                // at least four entries; an exchange rate of 3 selects Twa3, and
                                // any other value selects Twa5, both shifted by the row offset.
                                for (int z = 0; z < 4; z++)
                                {
                                    float value = (exchange_rate[z] == 3) ? (th.Twa3 + th.offset) : (th.Twa5 + th.offset);
                                    addTwaSampleAccum(value, ref overall.overallData.twa[z],
                                        threshold[z], exchange_rate[z], sampleDuration);
                                }
                            }
                            // Detector 0 takes the A values: the equivalent level is weighted by
                            // sampleDuration, and each max or min is kept with the row's
                            // timestamp. Each call receives the record's metric flags and the flag
                            // for its own metric.
                            int d = 0;
                            AccumulateLevel(th.Laeq + th.offset, sampleDuration, TimeHistoryMetricFlags, TimeHistoryMetricFlags.LAeq, ref overall.overallData.detectors[d].linear);
                            FindMax(th.Lapk + th.offset, th.Timestamp, TimeHistoryMetricFlags, TimeHistoryMetricFlags.LApk, ref overall.overallData.detectors[d].peak);
                            FindMax(th.LasMax + th.offset, th.Timestamp, TimeHistoryMetricFlags, TimeHistoryMetricFlags.LAs, ref overall.overallData.detectors[d].slow);
                            FindMax(th.LafMax + th.offset, th.Timestamp, TimeHistoryMetricFlags, TimeHistoryMetricFlags.LAf, ref overall.overallData.detectors[d].fast);
                            FindMax(th.LaiMax + th.offset, th.Timestamp, TimeHistoryMetricFlags, TimeHistoryMetricFlags.LAImax, ref overall.overallData.detectors[d].impulse);
                            FindMin(th.LasMin + th.offset, th.Timestamp, TimeHistoryMetricFlags, TimeHistoryMetricFlags.LASmin, ref overall.overallData.detectors[d].slow);
                            FindMin(th.LafMin + th.offset, th.Timestamp, TimeHistoryMetricFlags, TimeHistoryMetricFlags.LAFmin, ref overall.overallData.detectors[d].fast);
                            FindMin(th.LaiMin + th.offset, th.Timestamp, TimeHistoryMetricFlags, TimeHistoryMetricFlags.LAImin, ref overall.overallData.detectors[d].impulse);
                            // Detector 1 takes the C values in the same pattern.
                            d = 1;
                            AccumulateLevel(th.Lceq + th.offset, sampleDuration, TimeHistoryMetricFlags, TimeHistoryMetricFlags.LCeq, ref overall.overallData.detectors[d].linear);
                            FindMax(th.Lcpk + th.offset, th.Timestamp, TimeHistoryMetricFlags, TimeHistoryMetricFlags.Cpk, ref overall.overallData.detectors[d].peak);
                            FindMax(th.LcsMax + th.offset, th.Timestamp, TimeHistoryMetricFlags, TimeHistoryMetricFlags.LCSmax, ref overall.overallData.detectors[d].slow);
                            FindMax(th.LcfMax + th.offset, th.Timestamp, TimeHistoryMetricFlags, TimeHistoryMetricFlags.LCFmax, ref overall.overallData.detectors[d].fast);
                            FindMax(th.LciMax + th.offset, th.Timestamp, TimeHistoryMetricFlags, TimeHistoryMetricFlags.LCImax, ref overall.overallData.detectors[d].impulse);
                            FindMin(th.LcsMin + th.offset, th.Timestamp, TimeHistoryMetricFlags, TimeHistoryMetricFlags.LCSmin, ref overall.overallData.detectors[d].slow);
                            FindMin(th.LcfMin + th.offset, th.Timestamp, TimeHistoryMetricFlags, TimeHistoryMetricFlags.LCFmin, ref overall.overallData.detectors[d].fast);
                            FindMin(th.LciMin + th.offset, th.Timestamp, TimeHistoryMetricFlags, TimeHistoryMetricFlags.LCImin, ref overall.overallData.detectors[d].impulse);
                            // Detector 2 takes the Z values; its slow, fast and impulse metrics
                            // are gated by the second flag set, TimeHistoryMetricFlags_B2.
                            d = 2;
                            AccumulateLevel(th.Lzeq + th.offset, sampleDuration, TimeHistoryMetricFlags, TimeHistoryMetricFlags.LZeq, ref overall.overallData.detectors[d].linear);
                            FindMax(th.Lzpk + th.offset, th.Timestamp, TimeHistoryMetricFlags, TimeHistoryMetricFlags.Zpk, ref overall.overallData.detectors[d].peak);
                            FindMax(th.LzsMax + th.offset, th.Timestamp, TimeHistoryMetricFlags_B2, TimeHistoryMetricFlags_B2.LZSmax, ref overall.overallData.detectors[d].slow);
                            FindMax(th.LzfMax + th.offset, th.Timestamp, TimeHistoryMetricFlags_B2, TimeHistoryMetricFlags_B2.LZFmax, ref overall.overallData.detectors[d].fast);
                            FindMax(th.LziMax + th.offset, th.Timestamp, TimeHistoryMetricFlags_B2, TimeHistoryMetricFlags_B2.LZImax, ref overall.overallData.detectors[d].impulse);
                            FindMin(th.LzsMin + th.offset, th.Timestamp, TimeHistoryMetricFlags_B2, TimeHistoryMetricFlags_B2.LZSmin, ref overall.overallData.detectors[d].slow);
                            FindMin(th.LzfMin + th.offset, th.Timestamp, TimeHistoryMetricFlags_B2, TimeHistoryMetricFlags_B2.LZFmin, ref overall.overallData.detectors[d].fast);
                            FindMin(th.LziMin + th.offset, th.Timestamp, TimeHistoryMetricFlags_B2, TimeHistoryMetricFlags_B2.LZImin, ref overall.overallData.detectors[d].impulse);

                            // Bump and motion are measured as time: each flagged row adds one full
                            // period, even when the row is partial.
                            if ((th.Flags & TimeHistoryFlags.BUMP) > 0)
                            {
                                bump_count += normalDurationPeriod;
                            }

                            if ((th.Flags & TimeHistoryFlags.MOTION) > 0)
                            {
                                motion_count += normalDurationPeriod;
                            }

                            // overloadCount counts runs, while overload_count counts time: flags
                            // overload, overload, clear, overload give 2 runs and 3 periods.
                            if ((th.Flags & TimeHistoryFlags.OVERLOAD) > 0)
                            {
                                if (!overloadStarted)
                                {
                                    overloadStarted = true;
                                    overall.overallData.overloadCount += 1;
                                }
                                overload_count += normalDurationPeriod;
                            }
                            else
                            {
                                overloadStarted = false;
                            }
                            // The union of every counted row's flags is kept; the UInt16 cast
                            // drops any bits above the lowest 16.
                            overall.overallData.overallFlags |= (UInt16)th.Flags;
                            if (overall.overallData.startTime == 0)
                            {
                                overall.overallData.startTime = th.Timestamp;
                            }

                            lastTimestamp = th.Timestamp;
                        }
                    }
                    else
                    {
                        overloadStarted = false;
                    }
                }

                // When the range ends before the last row, stopTime is the timestamp of the first
                // row after the range.
                if (stopIndex < TimeHistory.Count)
                {
                    overall.overallData.stopTime = TimeHistory[stopIndex].Timestamp;
                }
                else
                {
                    // Otherwise it is the last counted timestamp plus one period, at least 1: 3600
                    // with period 60 gives 3660, and no counted rows with period 60 give 60.
                    overall.overallData.stopTime = lastTimestamp + (uint)Math.Max((uint)normalDurationPeriod, 1);
                }

                // Once every row has been folded in, SanitizeMin is applied to the slow, fast and
                // impulse levels of each detector, but not to peak or linear.
                int detector = 0;
                SanitizeMin(ref overall.overallData.detectors[detector].slow);
                SanitizeMin(ref overall.overallData.detectors[detector].fast);
                SanitizeMin(ref overall.overallData.detectors[detector].impulse);
                detector = 1;
                SanitizeMin(ref overall.overallData.detectors[detector].slow);
                SanitizeMin(ref overall.overallData.detectors[detector].fast);
                SanitizeMin(ref overall.overallData.detectors[detector].impulse);
                detector = 2;
                SanitizeMin(ref overall.overallData.detectors[detector].slow);
                SanitizeMin(ref overall.overallData.detectors[detector].fast);
                SanitizeMin(ref overall.overallData.detectors[detector].impulse);

                // The counters were zeroed above, so these sums equal the range totals, with
                // fractions truncated.
                overall.overallData.overallBumpCount += (UInt32)(bump_count);
                overall.overallData.overallMotionCount += (UInt32)(motion_count);
                overall.overallData.overloadDuration += (UInt32)(overload_count);
                overall.overallData.overallCount += (UInt32)(duration_count);

                // runtime holds the same total as overallCount, but as an untruncated double.
                overall.runtime += duration_count;
            }

            // Assigning back publishes the recalculated summary only after it is complete.
            ModOverallData = overall;
        }

        /// <summary>
        /// Rebuilds _editBandArray from the metadata edit bands, in the collection's enumeration
        /// order, and then recalculates the overall summary over the full history.
        /// </summary>
        public void FillEditBandsArray()
        {
            _editBandArray = new EditBandInfo[MetaRec.EditBandBlock.EditBands.Count];
            var i = 0;

            foreach (var edit in MetaRec.EditBandBlock.EditBands)
            {
                var id = edit.Value.Id;
                var action = edit.Value.Action;
                var begin = edit.Value.Begin;
                var end = edit.Value.End;
                var offset = edit.Value.Offset;

                // Each band keeps both its begin and end markers and their times, plus the offset.
                _editBandArray[i] = new EditBandInfo(id, action, begin, edit.Value.BeginTime, end, edit.Value.EndTime, offset);
                i++;
            }

            // The range (0, 0) expands to all rows, so every call redoes the whole recalculation.
            RecalculateModifiedSection(0, 0);
        }

        /// <summary>
        /// Each call rebuilds the bands and recalculates before serializing them.
        /// </summary>
        public JArray GetEditBands()
        {
            FillEditBandsArray();
            // The array is serialized to JSON text and parsed back to get a JArray.
            return JArray.Parse(JsonConvert.SerializeObject(_editBandArray));
        }

        /// <summary>
        /// Keeps only the markers whose Worksheet matches "Time History" exactly, with case
        /// counting; the result is null when MetaRec or its MarkersBlock is null.
        /// </summary>
        protected void FillCommentsArray()
        {
            _commentArray = MetaRec?.MarkersBlock?.Markers.Where(x => x.Worksheet == "Time History").ToArray();
        }

        /// <summary>
        /// Snaps a date to the time-history grid: whole minutes when TimeHistoryPeriod is 4, and
        /// whole seconds otherwise.
        /// </summary>
        public DateTime RoundToNearestTimeHistorySample(DateTime targetDateTime)
        {
            var nrSeconds = 0;

            if (MeasSettings.TimeHistoryPeriod == 4)
            {
                nrSeconds = 60;
            }
            else
            {
                nrSeconds = 1;
            }

            //Calculates the closest appropriate time history interval to the incoming date
            var workingDouble = targetDateTime.ToOADate();
            var workingLong = Math.Truncate(workingDouble);
            // The fraction of the OLE day is converted to seconds and rounded to the nearest grid
            // step. For 10:30:40 on the minute grid, 37840 / 60 = 630.67 rounds to 631, giving
            // 10:31:00. Math.Round's default sends an exact half to the even step.
            var secondsConvertedToOADate = Math.Round(((workingDouble - workingLong) * GalneRo.SecondsPerDay) / nrSeconds) * nrSeconds;
            // The rounded seconds are added back to the whole-day part, so 23:59:45 on the minute
            // grid rolls over to midnight of the next day.
            targetDateTime = DateTime.FromOADate(workingLong + (secondsConvertedToOADate / GalneRo.SecondsPerDay));

            return targetDateTime;
        }

        /// <summary>
        /// Each call refreshes the marker cache before serializing it, through a JSON text round
        /// trip.
        /// </summary>
        public JArray GetComments()
        {
            FillCommentsArray();
            return JArray.Parse(JsonConvert.SerializeObject(_commentArray));
        }

        /// <summary>
        /// Only when the flag is set in flags, writes the minimum as decibels, formatted with
        /// FormatValue and suffixed " dB", under the metric key, and its timestamp tmin under the
        /// time key; otherwise dest is left unchanged.
        /// </summary>
        void InsertMin<T>(T flags, T flag, string metric, string time, ref LevelTs_t src, JObject dest) where T : struct, Enum
        {
            if (flags.HasFlag(flag))
            {
                var db = src.min.ToDecibels(true);
                dest[metric] = FormatValue(db, 1, 999) + " dB";
                dest[time] = getDateTime(src.tmin);
            }
        }

        /// <summary>
        /// Works like InsertMin, but with the maximum and its timestamp tmax.
        /// </summary>
        void InsertMax<T>(T flags, T flag, string metric, string time, ref LevelTs_t src, JObject dest) where T : struct, Enum
        {
            if (flags.HasFlag(flag))
            {
                var db = src.max.ToDecibels(true);
                dest[metric] = FormatValue(db, 1, 999) + " dB";
                dest[time] = getDateTime(src.tmax);
            }
        }
        #endregion Public Methods
    }
}
