/*
 * Turns a legacy record's data into JSON and keeps its time-history edits up to date. It builds
 * JSON for a chosen set of overall levels and for the NC, RC and NR room-criteria results. It
 * works out overload totals and the time-history period in seconds, and marks row ranges of
 * TimeHistory with an offset and exclude flag. It also maps times to TimeHistory indexes by binary
 * search. The private detector helpers work as a set: ResetDetector seeds the values that FindMax,
 * FindMin and AccumulateLevel then update, and SanitizeMin cleans up afterwards.
 */
using System;
using System.Linq;
using System.Xml.Serialization;
using Newtonsoft.Json.Linq;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LorvaDex.Base;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.MetaData;
using BrireTo.SDK.LDStrings.Properties;
using DynamicData;
using Newtonsoft.Json;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    public partial class SpartanRecord : LDRecordBase<SpartanMetaRecord>, ISpartanRecord
    {
        /// <summary>
        /// Copies a fixed set of keys from overallData into a new object and adds a localized
        /// legend. The min and max key groups are copied as whole blocks, only when the input has
        /// LASmin or LASmax.
        /// </summary>
        public JObject GetAnyDataAsJson(JObject overallData)
        {
            if (overallData == null) throw new ArgumentNullException(nameof(overallData));

            var calcData = new JObject
            {
                ["LAeq"] = overallData["LAeq"] ?? "Test",
                ["LCeq"] = overallData["LCeq"],
                ["LZeq"] = overallData["LZeq"],
                ["LApk"] = overallData["LApk"],
                ["TApk"] = overallData["TApk"],
                ["LCpk"] = overallData["LCpk"],
                ["TCpk"] = overallData["TCpk"],
                ["LZpk"] = overallData["LZpk"],
                ["TZpk"] = overallData["TZpk"],
                ["Legend"] = $"ω = {Resources.GIDS_ωRepresentsfrequencyweighting}"
            };

            // LASmin alone decides the whole min group; the other 17 keys are copied whether or
            // not each one is present.
            if (overallData["LASmin"] != null)
            {
                calcData["LASmin"] = overallData["LASmin"];
                calcData["TASmin"] = overallData["TASmin"];
                calcData["LAFmin"] = overallData["LAFmin"];
                calcData["TAFmin"] = overallData["TAFmin"];
                calcData["LAImin"] = overallData["LAImin"];
                calcData["TAImin"] = overallData["TAImin"];
                calcData["LCSmin"] = overallData["LCSmin"];
                calcData["TCSmin"] = overallData["TCSmin"];
                calcData["LCFmin"] = overallData["LCFmin"];
                calcData["TCFmin"] = overallData["TCFmin"];
                calcData["LCImin"] = overallData["LCImin"];
                calcData["TCImin"] = overallData["TCImin"];
                calcData["LZSmin"] = overallData["LZSmin"];
                calcData["TZSmin"] = overallData["TZSmin"];
                calcData["LZFmin"] = overallData["LZFmin"];
                calcData["TZFmin"] = overallData["TZFmin"];
                calcData["LZImin"] = overallData["LZImin"];
                calcData["TZImin"] = overallData["TZImin"];
            }

            // LASmax alone decides the whole max group, in the same way as the min block above.
            if (overallData["LASmax"] != null)
            {
                calcData["LASmax"] = overallData["LASmax"];
                calcData["TASmax"] = overallData["TASmax"];
                calcData["LAFmax"] = overallData["LAFmax"];
                calcData["TAFmax"] = overallData["TAFmax"];
                calcData["LAImax"] = overallData["LAImax"];
                calcData["TAImax"] = overallData["TAImax"];
                calcData["LCSmax"] = overallData["LCSmax"];
                calcData["TCSmax"] = overallData["TCSmax"];
                calcData["LCFmax"] = overallData["LCFmax"];
                calcData["TCFmax"] = overallData["TCFmax"];
                calcData["LCImax"] = overallData["LCImax"];
                calcData["TCImax"] = overallData["TCImax"];
                calcData["LZSmax"] = overallData["LZSmax"];
                calcData["TZSmax"] = overallData["TZSmax"];
                calcData["LZFmax"] = overallData["LZFmax"];
                calcData["TZFmax"] = overallData["TZFmax"];
                calcData["LZImax"] = overallData["LZImax"];
                calcData["TZImax"] = overallData["TZImax"];
            }

            return calcData;
        }

        public override JObject GetRoomsDataAsJson()
        {
            // Hands a fresh object to the overload below, so the result holds only room keys.
            return GetRoomsDataAsJson(new JObject());
        }

        public override JObject GetRoomsDataAsJson(JObject rooms)
        {
            // Writes into the caller's object, so its other keys are kept and keys with the same
            // names are overwritten; a null argument gets a new object.
            var localRooms = rooms ?? new JObject();
            localRooms["RaOba"] = new JArray(Rooms.RaOba);
            localRooms["FreqWeight"] = $"{ObaFreqWeighting}";
            localRooms["TimeWeight"] = $"{ObaTimeWeighting}";
            // True only when both the frequency and the time weighting match the standard values
            // in GalneRo.
            localRooms["Compliant"] = (GalneRo.RaStandardsFreqWeighting == ObaFreqWeighting && GalneRo.RaStandardsTimeWeighting == ObaTimeWeighting);
            var nc = new JObject();
            var rc = new JObject();
            var nr = new JObject();
            // Values above 999.9 are shown in kHz and formatted with F0. For example, 2000 gives
            // "2 kHz", 500 gives "500 Hz", and 1250 gives 1.25, which F0 rounds to "1 kHz".
            var freq = (Rooms.Nc.Freq > 999.9f ? Rooms.Nc.Freq / 1000 : Rooms.Nc.Freq);
            var freqUnits = (Rooms.Nc.Freq > 999.9f ? "kHz" : "Hz");
            var desc = $"{Rooms.Nc.Display} ({freq:F0} {freqUnits})";

            nc["Desc"] = desc;
            nc["NumNc"] = Rooms.Nc.NumNc;
            nc["Freq"] = Rooms.Nc.Freq;
            nc["SIL"] = (int)Rooms.Nc.Sil;
            nc["Method"] = (Resources.GIDS_NcMethodTangency ?? "");

            var valid = Rooms.Nc.IsInValidRange;
            // When the result is out of range, the index is set to -1 and GetNcCurve is never
            // called, so the curve array stays empty.
            var index = valid? LDConvert.GetNcCurveIndex(Rooms.Nc.NumNc):-1;

            nc["Valid"] = valid;
            nc["NcIndex"] = index;
            nc["NcCurve"] = valid ? new JArray(Rooms.GetNcCurve(index)) : new JArray();

            // Only the low 16 bits of Classification are read as an RcSpectrumClass. For example,
            // 0x00010002 becomes 0x0002, and the suffix is added only when that value is a defined
            // member.
            var spectrumArray = (RcSpectrumClass)((int)Rooms.Rc.Classification & 0xFFFF);
            var spectrum = spectrumArray.IsDefined() ? $" ({spectrumArray.GetShortDisplayString()})" : string.Empty;

            desc = $"{Rooms.Rc.Display}{spectrum}";

            rc["Desc"] = desc;
            rc["NumRc"] = Rooms.Rc.NumRc;
            rc["LMF"] = Rooms.Rc.Lmf;
            rc["QAI"] = Rooms.Rc.Qai;
            // Falls back to an empty string when the masked class is undefined or its localized
            // string is null.
            rc["Class"] = spectrumArray.IsDefined() ? spectrumArray.GetLocalizedDisplayString() ?? "":"";


            valid = Rooms.Rc.IsInValidRange;
            // Uses the same pattern as NC: a curve is fetched only for a valid result, and
            // otherwise the index is -1 and the array is empty.
            index = valid? LDConvert.GetRcCurveIndex(Rooms.Rc.NumRc):-1;

            rc["Valid"] = valid;
            rc["RcIndex"] = index;
            rc["RcCurve"] = valid ? new JArray(Rooms.GetRcCurve(index)) : new JArray();

            // Uses the same Hz/kHz scaling as the NC description.
            freq = (Rooms.Nr.Freq > 999.9f ? Rooms.Nr.Freq / 1000 : Rooms.Nr.Freq);
            freqUnits = (Rooms.Nr.Freq > 999.9f ? "kHz" : "Hz");
            desc = $"{Rooms.Nr.Display} ({freq:F0} {freqUnits})";

            nr["Desc"] = desc;
            nr["NumNr"] = Rooms.Nr.NumNr;
            nr["Freq"] = Rooms.Nr.Freq;


            valid = Rooms.Nr.IsInValidRange;
            index = valid? LDConvert.GetNrCurveIndex(Rooms.Nr.NumNr) : -1;

            nr["Valid"] = valid;
            nr["NrIndex"] = index;
            nr["NrCurve"] = valid ? new JArray(Rooms.GetNrCurve(index)) : new JArray();

            localRooms["NC"] = nc;
            localRooms["RC"] = rc;
            localRooms["NR"] = nr;

            return localRooms;
        }

        /// <summary>
        /// Records with OverallDataVer 7 or higher take their overload values straight from
        /// OverallData. Older ones derive them from TimeHistory entries whose peakOverloadFlag is
        /// set.
        /// </summary>
        public void SetOverloadInfo()
        {
            if (OverallDataVer >= 7)
            {
                NumOverloads = (int)OverallData.overloadCount;
                OverloadCount = OverallData.overloadCount;
                OverloadDuration = (float)OverallData.overloadDuration;
                return;
            }

            // Zeroes the totals first, so a record with no flagged entries ends with 0 rather than
            // stale values.
            NumOverloads = 0;
            OverloadCount = 0;
            OverloadDuration = 0.0f;

            var result = (from rec in TimeHistory where rec.peakOverloadFlag select rec).ToList();

            if (result.Count <= 0) return;

            var timePeriodOfTimeHistoryRecords = GetDurationPeriod(MeasSettings.TimeHistoryPeriod);

            // Each flagged entry counts as one full period. For example, 3 flagged entries with a
            // 5 s period give 15.
            OverloadDuration = timePeriodOfTimeHistoryRecords * result.Count;
            NumOverloads = result.Count;
            OverloadCount = (uint)result.Count;
        }

        /// <summary>
        /// A set ThPeriod always wins. Otherwise, when UsesTimeHistoryPeriodEnum is true, the
        /// argument is read as a DosTimeHistPeriod_t code and mapped to seconds. In every other
        /// case the raw integer is returned as a float.
        /// </summary>
        public float GetDurationPeriod(int timeHistoryPeriod)
        {
            // The raw value is the result for unmapped codes and when the enum is not used.
            var duration = (float)timeHistoryPeriod;

            if (!ThPeriod.HasValue)
            {
                #pragma warning disable 162
                if (UsesTimeHistoryPeriodEnum)
                {
                switch ((DosTimeHistPeriod_t)timeHistoryPeriod)
                {
                    case DosTimeHistPeriod_t.DTH_PERIOD_1S:
                        {
                            duration = 1;
                            break;
                        }
                    case DosTimeHistPeriod_t.DTH_PERIOD_5S:
                        {
                            duration = 5;
                            break;
                        }
                    case DosTimeHistPeriod_t.DTH_PERIOD_15S:
                        {
                            duration = 15;
                            break;
                        }
                    case DosTimeHistPeriod_t.DTH_PERIOD_30S:
                        {
                            duration = 30;
                            break;
                        }
                    case DosTimeHistPeriod_t.DTH_PERIOD_60S:
                        {
                            duration = 60;
                            break;
                        }
                        // An unknown code leaves the raw integer as the duration.
                        default:
                        {
                            break;
                        }
                    }
                }
                #pragma warning restore 162
            }else{
               duration = ThPeriod.Value;
            }


            return duration;
        }

        public float GetTimeHistoryPeriod()
        {
            return GetDurationPeriod(MeasSettings.TimeHistoryPeriod);
        }

        /// <summary>
        /// Rows are 1-based and clamped to the range 1 to Count. For example, rows 0 to 5 on 3
        /// entries become 1 to 3. The rows are turned into timestamps, and every entry whose
        /// TimestampMs lies between them, inclusive, gets the offset and exclude flag, including
        /// neighbours that share a boundary timestamp.
        /// </summary>
        public void ModEditBandInRecord(int startRow, int stopRow, float offset = 0.0f, bool exclude = false)
        {
            startRow = startRow < 1 ? 1 : startRow;
            stopRow = stopRow < 1 ? 1 : stopRow;
            // The low bound is clamped before the high bound, so a value below 1 still ends up
            // within the count.
            stopRow = stopRow > (TimeHistory.Count - 1) + 1 ? (TimeHistory.Count - 1) + 1 : stopRow;
            startRow = startRow > (TimeHistory.Count - 1) + 1 ? (TimeHistory.Count - 1) + 1 : startRow;
            var start = TimeHistory[startRow - 1].TimestampMs;
            var stop = TimeHistory[stopRow - 1].TimestampMs;
            // SkipWhile/TakeWhile assume TimeHistory rises in TimestampMs. If start is later than
            // stop, no entry is changed.
            foreach (var td in TimeHistory.SkipWhile(record => record.TimestampMs < start).TakeWhile(record => record.TimestampMs <= stop))
            {
                td.exclude = exclude;
                td.offset = offset;
            }
        }

        /// <summary>
        /// Works only when flag is set in flags. The stored max is the ToLinearSquared value, not
        /// the input. Strict comparison keeps the earliest timestamp when values are equal.
        /// </summary>
        private void FindMax<T>(float metric, uint timestamp, T flags, T flag, ref LevelTs_t level) where T : struct, Enum
        {
            if (!flags.HasFlag(flag)) return;
            metric = metric.ToLinearSquared();
            if (!(metric > level.max)) return;
            level.max = metric;
            level.tmax = timestamp;
        }

        /// <summary>
        /// Relies on ResetDetector setting min to positive infinity, so the first flagged sample
        /// always replaces it.
        /// </summary>
        private void FindMin<T>(float metric, uint timestamp, T flags, T flag, ref LevelTs_t level) where T : struct, Enum
        {
            if (!flags.HasFlag(flag)) return;
            metric = metric.ToLinearSquared();
            if (!(metric < level.min)) return;
            level.min = metric;
            level.tmin = timestamp;
        }

        /// <summary>
        ///     Accumulates level from the sample in linear scale, weighted by the number of samples,
        ///     if the flag is set in the flags.
        /// </summary>
        private void AccumulateLevel<T>(float metric, float samples, T flags, T flag, ref LevelTs_t level) where T : struct, Enum
        {
            if (!flags.HasFlag(flag)) return;
            // Values are summed as samples times the converted metric, so a later step must divide
            // by the total sample count to get an average.
            level.level += metric.ToLinearSquared() * samples;
        }

        /// <summary>
        /// Prepares a detector for a fresh pass: maxima, times and the linear sum go to zero, and
        /// the slow, fast and impulse minima go to positive infinity. Peak has no minimum to reset.
        /// </summary>
        private void ResetDetector(ref DetectorTs_t detector)
        {
            detector.linear.level = 0.0f;
            detector.peak.max = 0.0f;
            detector.peak.tmax = 0;
            detector.slow.max = 0.0f;
            detector.slow.tmax = 0;
            detector.fast.max = 0.0f;
            detector.fast.tmax = 0;
            detector.impulse.max = 0.0f;
            detector.impulse.tmax = 0;

            detector.slow.min = float.PositiveInfinity;
            detector.slow.tmin = 0;
            detector.fast.min = float.PositiveInfinity;
            detector.fast.tmin = 0;
            detector.impulse.min = float.PositiveInfinity;
            detector.impulse.tmin = 0;
        }

        private void SanitizeMin(ref LevelTs_t level)
        {
            // A minimum that is still infinite means no flagged sample reached FindMin, so it is
            // replaced by GalneRo.InvalidVal instead of being reported.
            if (float.IsInfinity( level.min ))
            {
               level.min = GalneRo.InvalidVal ;
            }
        }

        public void RecalculateModifiedSectionFromTimes(long start, long end)
        {
            int startIndex = FindIndexOfTimeHistEntry(start);
            // An end of 0 passes 0 as the end index.
            int endIndex = (end == 0) ? 0 : FindIndexOfTimeHistEntry(end) + 1; // add one to get the end of the range.

            RecalculateModifiedSection(startIndex, endIndex);
        }

        /// <summary>
        ///     Finds the index of the time history entry at the specified time, or of the entry
        ///     where such an entry would be inserted
        /// </summary>
        /// <param name="timeMS">To find</param>
        /// <returns>Index of the entry</returns>
        public int FindIndexOfTimeHistEntry(long timeMS)
        {
            // Splits milliseconds into seconds and a remainder. For example, if MilliPerSecond is
            // 1000, then 12345 gives Timestamp 12 and Tms 345.
            long timestamp = timeMS / (long)GalneRo.MilliPerSecond;
            SpartanTimeHistTimeStampComparer comparer = new SpartanTimeHistTimeStampComparer();
            TimeHistoryEntry_t historyEntry = new TimeHistoryEntry_t { Timestamp = (uint)timestamp, Tms = (uint)(timeMS % (long)GalneRo.MilliPerSecond) };
            // BinarySearch needs TimeHistory sorted in the comparer's order.
            int index = TimeHistory.BinarySearch( historyEntry, comparer);
            // A miss returns the bitwise complement of the insertion point. Flipping it gives the
            // first later entry, which can equal Count when the time is past the last entry.
            if (index < 0)
                index = ~index;
            return index;
        }
    }
}
