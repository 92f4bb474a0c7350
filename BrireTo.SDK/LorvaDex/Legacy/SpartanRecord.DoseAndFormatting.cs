/*
 * Builds JSON reports and dose figures for a SpartanRecord. GetModifiedDataJson reads
 * ModOverallData and nests dose, per-detector levels, summary, AnyData and exposure figures under
 * one OverallFile object. CalculateDose builds on CalculateTwa, and GetDose feeds both from
 * DoseCriteria and the Twa entries. The three TWA sample routines update a Twa_t passed by ref and
 * advance its time on every call. AssignPropertiesFromStruct sets MeterType from the model name,
 * and MeterType then decides which sections the report holds and which preamp name is looked up.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using BrireTo.SDK.LorvaDex.Base;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.MetaData;
using static BrireTo.SDK.LorvaDex.Core.SpartanConstants;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    public partial class SpartanRecord : LDRecordBase<SpartanMetaRecord>, ISpartanRecord
    {
        /// <summary>
        /// Returns an object with a single OverallFile child. When detectors exist, it reads
        /// entries 0, 1 and 2 and the entry at FreqWeighting, so the array must hold all of them or
        /// indexing throws. When detectors is null, only a placeholder marked "NA" is written.
        /// </summary>
        public JObject GetModifiedDataJson()
        {
            var retObj = new JObject();

            var overallFile = new JObject();
            retObj["OverallFile"] = overallFile;

            if (ModOverallData.overallData.detectors != null)
            {
                // The same runtime divides every energy sum below, turning it into a per-second
                // mean before the conversion to dB.
                double runtime = ModOverallData.runtime;

                // The dose section is added for 730 meters, or when the first option carries the
                // Dose flag, and then only if AnyDoseEnabled is set.
                if (MeterType.Is730() || Options.FirstOrDefault().HasFlag(SpartanOption.Dose))
                {
                    // If the run time is less than 8 hrs the value must be null.
                    if (AnyDoseEnabled)
                    {
                        var anyDoseJson = GetDoseSummaryAsJson(ModOverallData.overallData, (float)runtime);
                        overallFile["dose"] = anyDoseJson;
                    }
                }

                var overallData = new JObject
                {
                    ["StartTime"] = getDateTime(ModOverallData.overallData.startTime),
                    ["StopTime"]  = getDateTime(ModOverallData.overallData.stopTime),
                    ["RunTime"]   = LDConvert.GetFormattedDuration(ModOverallData.runtime, true),
                };

                if (MeterType.Is730())
                {
                    // Example: a motion count of 1800 over a runtime of 3600 gives 1800 * 100 /
                    // 3600 = 50, written as "50.0%".
                    overallData["MotionPerc"] = FormatValue(((float)ModOverallData.overallData.overallMotionCount * 100f / runtime), 1) + "%";
                }

                // The detector blocks run in a fixed order: index 0 fills the A keys, 1 the C keys
                // and 2 the Z keys. Reordering the array would mislabel every level.
                int detectorIndex = 0;
                var detector = ModOverallData.overallData.detectors[detectorIndex];
                {
                    // The equivalent level is the linear energy sum divided by runtime and then
                    // converted to dB.
                    var laeq = (detector.linear.level / (float)runtime).ToDecibels();
                    overallData["LAeq"] = FormatValue(laeq, 1) + " dB";

                    // Each Insert call gets a flag set, the flag for one metric, the key names for
                    // its level and its time, and the peak, slow, fast or impulse record of this
                    // detector, passed by ref.
                    InsertMax(TimeHistoryMetricFlags, TimeHistoryMetricFlags.LApk,  "LApk",  "TApk",  ref detector.peak, overallData);
                    InsertMin(TimeHistoryMetricFlags, TimeHistoryMetricFlags.LASmin,"LASmin","TASmin",ref detector.slow, overallData);
                    InsertMax(TimeHistoryMetricFlags, TimeHistoryMetricFlags.LAs,    "LASmax","TASmax",ref detector.slow, overallData);
                    InsertMin(TimeHistoryMetricFlags, TimeHistoryMetricFlags.LAFmin,"LAFmin","TAFmin",ref detector.fast, overallData);
                    InsertMax(TimeHistoryMetricFlags, TimeHistoryMetricFlags.LAf,    "LAFmax","TAFmax",ref detector.fast, overallData);
                    InsertMin(TimeHistoryMetricFlags, TimeHistoryMetricFlags.LAImin,"LAImin","TAImin",ref detector.impulse, overallData);
                    InsertMax(TimeHistoryMetricFlags, TimeHistoryMetricFlags.LAImax,"LAImax","TAImax",ref detector.impulse, overallData);
                }

                detectorIndex = 1;
                detector = ModOverallData.overallData.detectors[detectorIndex];
                {
                    var lceq = (detector.linear.level / (float)runtime).ToDecibels();
                    overallData["LCeq"] = FormatValue(lceq, 1) + " dB";

                    InsertMax(TimeHistoryMetricFlags, TimeHistoryMetricFlags.Cpk,    "LCpk", "TCpk", ref detector.peak, overallData);
                    InsertMin(TimeHistoryMetricFlags, TimeHistoryMetricFlags.LCSmin,"LCSmin","TCSmin",ref detector.slow, overallData);
                    InsertMax(TimeHistoryMetricFlags, TimeHistoryMetricFlags.LCSmax,"LCSmax","TCSmax",ref detector.slow, overallData);
                    InsertMin(TimeHistoryMetricFlags, TimeHistoryMetricFlags.LCFmin,"LCFmin","TCFmin",ref detector.fast, overallData);
                    InsertMax(TimeHistoryMetricFlags, TimeHistoryMetricFlags.LCFmax,"LCFmax","TCFmax",ref detector.fast, overallData);
                    InsertMin(TimeHistoryMetricFlags, TimeHistoryMetricFlags.LCImin,"LCImin","TCImin",ref detector.impulse, overallData);
                    InsertMax(TimeHistoryMetricFlags, TimeHistoryMetricFlags.LCImax,"LCImax","TCImax",ref detector.impulse, overallData);
                }

                detectorIndex = 2;
                detector = ModOverallData.overallData.detectors[detectorIndex];
                {
                    var lzeq = (detector.linear.level / (float)runtime).ToDecibels();
                    overallData["LZeq"] = FormatValue(lzeq, 1) + " dB";

                    InsertMax(TimeHistoryMetricFlags, TimeHistoryMetricFlags.Zpk,"LZpk","TZpk",ref detector.peak, overallData);
                    // The Z peak uses TimeHistoryMetricFlags, but the Z slow, fast and impulse
                    // metrics take their flags from TimeHistoryMetricFlags_B2.
                    InsertMin(TimeHistoryMetricFlags_B2, TimeHistoryMetricFlags_B2.LZSmin,"LZSmin","TZSmin",ref detector.slow, overallData);
                    InsertMax(TimeHistoryMetricFlags_B2, TimeHistoryMetricFlags_B2.LZSmax,"LZSmax","TZSmax",ref detector.slow, overallData);
                    InsertMin(TimeHistoryMetricFlags_B2, TimeHistoryMetricFlags_B2.LZFmin,"LZFmin","TZFmin",ref detector.fast, overallData);
                    InsertMax(TimeHistoryMetricFlags_B2, TimeHistoryMetricFlags_B2.LZFmax,"LZFmax","TZFmax",ref detector.fast, overallData);
                    InsertMin(TimeHistoryMetricFlags_B2, TimeHistoryMetricFlags_B2.LZImin,"LZImin","TZImin",ref detector.impulse, overallData);
                    InsertMax(TimeHistoryMetricFlags_B2, TimeHistoryMetricFlags_B2.LZImax,"LZImax","TZImax",ref detector.impulse, overallData);
                }

                overallFile["overallData"] = overallData;

                // AnyData is built only for meters other than the 730. It is handed overallData
                // after the three detector blocks have filled it, but before the SEL and energy
                // keys are added.
                if (!MeterType.Is730())
                {
                    var anyData = GetAnyDataAsJson(overallData);
                    overallFile["AnyData"] = anyData;
                }

                var overallSummary = GetOverallSummaryAsJson(ModOverallData.overallData, runtime);
                overallFile["summary"] = overallSummary;


                // The FreqWeighting enum value is used directly as a detector index. This ties the
                // exposure figures to the detector of the chosen weighting.
                int index = (int)FreqWeighting;
                float energy_3600 = ModOverallData.overallData.detectors[index].linear.level / ((float)runtime);
                float lAeq = energy_3600.ToDecibels(false);
                // A runtime of zero or less gives 0, and any SEL that is not above zero is shown
                // as "---" rather than a number.
                double sel = runtime > 0 ? (lAeq + ((float)runtime).ToDecibels(false)) : 0;
                string selStr = sel > 0 ? FormatValue(sel, 1) + " dB" : "---";
                overallData["SEL"] = selStr;

                // E scales the per-second energy by TwentyMicroPaSquared and the actual runtime in
                // seconds.
                double e = runtime > 0 ? (energy_3600 * GalneRo.TwentyMicroPaSquared * runtime) : 0;
                string eStr = e > 0 ? FormatValue(e, 1, 0) + " Pa²s" : "---";
                overallData["E (Pa2s)"] = eStr;

                // E8 and E40 use the fixed SecondsPer8Hours and SecondsPer40Hours spans in place
                // of the runtime. They still need a positive runtime so that energy_3600 is
                // meaningful.
                double e8 = runtime > 0 ? (energy_3600 * GalneRo.TwentyMicroPaSquared * GalneRo.SecondsPer8Hours) : 0;
                string e8Str = e8 > 0 ? FormatValue(e8, 1, 0) + " Pa²s" : "---";
                overallData["E8 (Pa2s)"] = e8Str;

                double e40 = runtime > 0 ? (energy_3600 * GalneRo.TwentyMicroPaSquared * GalneRo.SecondsPer40Hours) : 0;
                string e40Str = e40 > 0 ? FormatValue(e40, 1, 0) + " Pa²s" : "---";
                overallData["E40 (Pa2s)"] = e40Str;

                // Dividing by SecondsPerHour gives the same energy as E, but in Pa²h.
                double eHour = runtime > 0 ? (energy_3600 * GalneRo.TwentyMicroPaSquared * runtime / GalneRo.SecondsPerHour) : 0;
                string eHourStr = eHour > 0 ? FormatValue(eHour, 1, 0) + " Pa²h" : "---";
                overallData["E (Pa2h)"] = eHourStr;

                // The 8 h and 40 h hour ratios are worked out in float, then multiplied into the
                // double result.
                double e8Hour = runtime > 0 ? (energy_3600 * GalneRo.TwentyMicroPaSquared * ((float)GalneRo.SecondsPer8Hours / (float)GalneRo.SecondsPerHour)) : 0;
                string e8HourStr = e8Hour > 0 ? FormatValue(e8Hour, 1, 0) + " Pa²h" : "---";
                overallData["E8 (Pa2h)"] = e8HourStr;

                double e40Hour = runtime > 0 ? (energy_3600 * GalneRo.TwentyMicroPaSquared * ((float)GalneRo.SecondsPer40Hours / (float)GalneRo.SecondsPerHour)) : 0;
                string e40HourStr = e40Hour > 0 ? FormatValue(e40Hour, 1, 0) + " Pa²h" : "---";
                overallData["E40 (Pa2h)"] = e40HourStr;

                // The keys are HTML fragments, with the weighting name set in a sub tag. The
                // values read back the strings stored in overallData above, so this block must
                // come after those assignments.
                var exposureSummary = new JObject
                {
                    [$"<span>SEL</span><sub>{FreqWeighting}</sub>"] = overallData["SEL"],
                    [$"<span>E</span><sub>{FreqWeighting}</sub><span> (Pa²s)</span>"] = overallData["E (Pa2s)"],
                    [$"<span>E</span><sub>{FreqWeighting},8 h</sub><span> (Pa²s)</span>"] = overallData["E8 (Pa2s)"],
                    [$"<span>E</span><sub>{FreqWeighting},40 h</sub><span> (Pa²s)</span>"] = overallData["E40 (Pa2s)"],
                    [$"<span>E</span><sub>{FreqWeighting}</sub><span> (Pa²h)</span>"] = overallData["E (Pa2h)"],
                    [$"<span>E</span><sub>{FreqWeighting},8 h</sub><span> (Pa²h)</span>"] = overallData["E8 (Pa2h)"],
                    [$"<span>E</span><sub>{FreqWeighting},40 h</sub><span> (Pa²h)</span>"] = overallData["E40 (Pa2h)"],
                };

                overallFile["Exposure"] = exposureSummary;
            }
            else
            {
                // This local shares its name with the property, but it is only a fresh JObject
                // that holds the "NA" marker.
                var ModOverallData = new JObject();
                overallFile["ModOverallData"] = ModOverallData;
                ModOverallData["TimeHistRecords"] = "NA";
            }

            return retObj;
        }

        /// <summary>
        /// Returns SessionLog entries from start onward. A numRecords of zero or less, or larger
        /// than what remains, returns everything left. Example: with 10 entries, start 3 and
        /// numRecords 5, available is 7 and 5 entries are returned; numRecords 20 returns 7. A
        /// start past the end makes available negative, and Take then yields an empty array.
        /// </summary>
        public JObject GetSessionLogRecords(int start = 0, int numRecords = -1)
        {
            var logObj = new JObject();
            if (SessionLog != null && start >= 0)
            {
                var available = SessionLog.Count - start;
                if ((numRecords > 0) && (numRecords <= available))
                {
                    available = numRecords;
                }

                var logArray = JArray.FromObject(SessionLog.Skip(start).Take(available).ToList());
                logObj["SessionLog"] = logArray;
            }
            return logObj;
        }

        /// <summary>
        /// Reads the model from SysSettings, which AssignPropertiesFromStruct(SysSettingsSpartan_t)
        /// assigns.
        /// </summary>
        public override string GetMicrophoneInfo()
        {
            return SysSettings.MicModel;
        }

        /// <summary>
        /// The name lookup uses MeterType, so AssignPropertiesFromStruct(DeviceInfoSpartan_t)
        /// should set it first. The raw preampType is also stored in NFPreampType.
        /// </summary>
        public override void SetPreampName()
        {
            var preampName = SlmLegacy.GetPreampName(MeterType, OverallData.preampType);
            NFPreampType = OverallData.preampType;
            PreampName = preampName;
        }

        /// <summary>
        /// Copies the PreCal fields into a Normal calibration with SessionLog false; skipSessionLog
        /// does not change the result. Example for CalibrationScale: a sensitivity of 20 gives
        /// 10^(-20/20) = 0.1.
        /// </summary>
        public override Calibration GetPreCalData(bool skipSessionLog = false)
        {
            var calData = new Calibration()
            {
                CalibrationType = CalibrationType.Normal,
                CalibrationDate = PreCal.date,
                SessionLog = false,
                CalibrationOffset = PreCal.deviation,
                CalibrationScale = (float)Math.Pow(10, -PreCal.sensitivity / 20f),
                CalibrationLevel = PreCal.cal_level,
                Deviation = PreCal.deviation
            };

            return calData;
        }

        /// <summary>
        /// These get* helpers pass raw device times to the LDConvert formatters, or to the
        /// localized display string of the interval.
        /// </summary>
        public string getDateTime(uint t)
        {
            return LDConvert.GetFormattedDateTime(t);
        }
        public string getDate(uint t)
        {
            return LDConvert.GetFormattedDate(t);
        }
        public string getAutoStoreInterval(ContModeInterval_t t)
        {
            return t.GetLocalizedDisplayString();
        }
        public string getHHMMSSDuration(uint t)
        {
            return LDConvert.GetFormattedDuration(t);
        }
        public string getHHMMSS(uint t)
        {
            return LDConvert.GetFormattedTime(t);
        }
        public string getHHMMSS(double t)
        {
            return LDConvert.GetFormattedTimeMs(t);
        }
        /// <summary>
        /// Example: 5400 seconds is 1.5 hours, formatted as "1.5 Hours" with one decimal place.
        /// </summary>
        public string getHours(uint t)
        {
            var timeSpan = TimeSpan.FromSeconds(t);
            return string.Format("{0:0.0} Hours", timeSpan.TotalHours);
        }
        /// <summary>
        /// An exchange-rate index outside the constant table falls back to entry 0 rather than
        /// throwing.
        /// </summary>
        public float GetExchangeRateConstant(SpartanExchangeRate exchangeRate)
        {
            var rate = exchangeRate.GetIndex();
            rate = ((rate >= 0) && (rate < GalneRo.ExchangeRateConstant.Length)) ? rate : 0;

            return GalneRo.ExchangeRateConstant[rate];
        }
        /// <summary>
        /// Maps each listed exchange-rate ID to a fixed factor. Any ID not listed returns the same
        /// value as offset.
        /// </summary>
        public float getQ(ExchangeRateId_t ExchangeRateId)
        {
            switch (ExchangeRateId)
            {
                case ExchangeRateId_t.offset: return 10f;
                case ExchangeRateId_t.dose_ex_rate_4dB: return 13.2877f;
                case ExchangeRateId_t.dose_ex_rate_5dB: return 16.60964f;
                case ExchangeRateId_t.dose_ex_rate_6dB: return 20f;
                default: return 10f;
            }
        }
        /// <summary>
        /// Reverses addTwaSample for one sample, using the same exchange-rate exponent and the same
        /// threshold conversion. pTwa.time is decremented even when the sample is below threshold.
        /// </summary>
        public void removeTwaSample(float In, ref Twa_t pTwa, float Threshold, int ExchangeRate)
        {
            var sample = In.ToLinearSquared();

            float q;
            switch (ExchangeRate)
            {
                case 4: q = 0.7525750f; break;
                case 5: q = 0.6020600f; break;
                case 6: q = 0.5000000f; break;
                default: q = 1f; break;
            }

            // Only a positive threshold is converted into the sample's linear scale. A threshold
            // of zero or below is compared as it is.
            if (Threshold > 0)
            {
                Threshold = (float)Math.Exp(0.23025851 * Threshold);
            }

            // If we're above threshold, account for the removed sample's contribution
            if (sample >= Threshold)
            {
                // Mirror of addTwaSample: removes one sample's level^q from the summed exposure and
                // averages over the samples left. The result can reach zero or go negative if the
                // sample was never added, and Math.Log of that gives -Infinity or NaN.
                double f64AccumDose = (Math.Exp(Math.Log(pTwa.level) * q) * pTwa.time) - Math.Exp(q * Math.Log(sample));

                // Divides the remaining summed exposure by time - 1, the sample count after
                // removal, before time itself is decremented.
                pTwa.level = (float)(f64AccumDose / (pTwa.time - 1f));
                pTwa.level = (float)Math.Exp(Math.Log(pTwa.level) / q);
            }

            pTwa.time -= 1f;
        }
        /// <summary>
        /// Updates a running TWA level with one sample. The stored average is raised to q,
        /// multiplied by time to get the sum, the sample's power q is added, the sum is divided by
        /// time + 1, and the result is raised to 1/q. Example with q = 1 (an unlisted rate): level
        /// 2, time 3 and sample 4 give (6 + 4) / 4 = 2.5.
        /// </summary>
        public void addTwaSample(float In, ref Twa_t pTwa, float Threshold, int ExchangeRate)
        {
            var sample = In.ToLinearSquared();

            float q;
            switch (ExchangeRate)
            {
                case 4: q = 0.7525750f; break;
                case 5: q = 0.6020600f; break;
                case 6: q = 0.5000000f; break;
                default: q = 1f; break;
            }

            if (Threshold > 0)
            {
                Threshold = (float)Math.Exp(0.23025851 * Threshold);
            }

            // If we're above threshold, account for the added sample's contribution 
            if (sample >= Threshold)
            {
                // Converts the running average back to a summed exposure (level^q times elapsed
                // samples), adds this sample's level^q, then divides by the new sample count.
                double f64AccumDose = (Math.Exp(Math.Log(pTwa.level) * q) * pTwa.time) + Math.Exp(q * Math.Log(sample));

                pTwa.level = (float)(f64AccumDose / (pTwa.time + 1f));
                pTwa.level = (float)Math.Exp(Math.Log(pTwa.level) / q);
            }

            // Time advances for every sample, including those below threshold, which leave the
            // level unchanged.
            pTwa.time += 1f;
        }
        /// <summary>
        /// Accumulates dose as an integer sum rather than a running average. Each call adds period
        /// to time and adds OverallUpdatesPerSec * period to count, truncated to uint. It then
        /// recomputes level from the sum on every call, even when the sample is below threshold.
        /// </summary>
        public void addTwaSampleAccum(float In, ref Twa_t pTwa, float Threshold, int ExchangeRate, float period = 1)
        {
            var sample = In.ToLinearSquared();

            float q;
            switch (ExchangeRate)
            {
                case 4: q = 0.7525750f; break;
                case 5: q = 0.6020600f; break;
                case 6: q = 0.5000000f; break;
                default: q = 1f; break;
            }

            if (Threshold > 0)
            {
                Threshold = (float)Math.Exp(0.23025851 * Threshold);
            }

            pTwa.count += (uint)(OverallUpdatesPerSec * period);

            pTwa.time += period;

            if (sample >= Threshold)
            {
                // For speed we just did the sum of doses here instead of TWA, and then do the average below
                var f64Sample = Math.Exp(q * Math.Log(sample));    // compute twa
                // The sample's power q is weighted by period, so a longer interval contributes a
                // proportionally larger dose.
                var f64Dose = f64Sample * (period);             // compute sound dose

                // The dose sum is kept as two 32-bit halves: the low word goes to dosefract and
                // the high word to dose, with the carry out of dosefract going into dose.
                // Casting a negative or NaN double to ulong is unspecified in C#.
                var u64AccumDose = ((ulong)pTwa.dose << 32) + pTwa.dosefract + (ulong)f64Dose;   // convert to 64 bit int for splitting
                // The cast to ulong drops the fractional part of f64Dose. Example of the carry:
                // dosefract 4294967000 plus 500 exceeds 2^32, so dosefract becomes 204 and dose
                // rises by 1.
                pTwa.dosefract = (uint)u64AccumDose;
                pTwa.dose = (uint)(u64AccumDose >> 32);
            }

            // Now take the sum of the doses and get the TWA
            double f64AccumDoseDbl = (double)pTwa.dose * 4.294967296E+09 + pTwa.dosefract;
            pTwa.level = (float)(f64AccumDoseDbl / pTwa.time);
            // Until any dose has built up, the sum is 0, Math.Log gives -Infinity and Exp returns
            // 0, so level stays 0.
            pTwa.level = (float)Math.Exp(Math.Log(pTwa.level) / q);
        }
        public float GetDose()
        {
            return GetDose(0);
        }
        /// <summary>
        /// Reads criterion ndx for the time, level and exchange-rate constant, and takes the level
        /// and time from Twa[ndx]. The criterion time is multiplied by SecondsPerHour before it is
        /// compared with Twa time. An IndexOutOfRangeException is caught and leaves the result at
        /// 0.
        /// </summary>
        public float GetDose(int ndx)
        {
            float d = 0;
            try
            {
                var critTime = DoseCriteria[ndx].CriterionTime * GalneRo.SecondsPerHour;
                var critLevel = DoseCriteria[ndx].CriterionLevel;
                var index = DoseCriteria[ndx].ExchangeRate.GetIndex();
                var exConst = GalneRo.ExchangeRateConstant[index];

                if (OverallData.twa != null)
                {
                    // Fetch the TWA level based on the current set of overall data.
                    var TWA = Twa[ndx].level.ToDecibels(false);
                    // Retrive the measurment time
                    var runtime = (float)Twa[ndx].time;
                    d = CalculateDose(TWA, runtime, critTime, exConst, critLevel);
                }
            }
            catch (IndexOutOfRangeException e)
            {
                e.ToFullExceptionString();
            }

            return d;
        }
        public float GetDoseLeq()
        {
            return GetDoseLeq(0);
        }
        /// <summary>
        /// Uses the criterion's frequency weighting as the detector index. A RunTimeSeconds of zero
        /// or less returns 0 instead of dividing.
        /// </summary>
        public float GetDoseLeq(int ndx)
        {
            int index = (int)DoseCriteria[ndx].FreqWeighting;
            var energy = OverallData.detectors[index].linear.level;

            if (RunTimeSeconds <= 0)
            {
                return 0;
            }

            return (energy / RunTimeSeconds).ToDecibels();
        }
        public string GetFormattedLepd(float spl, float runTime, float critTime, int precision = 1)
        {
            // log generation is expensive, have it performed by method so by-pass could be implemented if desired
            var lepd = CalculateLepd(spl, runTime, critTime);
            return FormatValue(lepd, precision) + " dB";
        }
        /// <summary>
        /// A non-positive run time or criterion time returns _undefinedValue. Otherwise spl is
        /// shifted by the ToDecibels(false) form of the ratio runTime / critTime.
        /// </summary>
        public float CalculateLepd(float spl, float runTime, float critTime)
        {
            if (runTime <= 0 || critTime <= 0)
            {
                return _undefinedValue;
            }

            return spl + (runTime / critTime).ToDecibels(false);
        }
        public string GetFormattedTwa(float lavg, float runTime, float critTime, float exConst, int precision = 1)
        {
            // log generation is expensive, have it performed by method so by-pass could be implemented if desired
            var twa = CalculateTwa(lavg, runTime, critTime, exConst);
            return FormatValue(twa, precision) + " dB";
        }
        /// <summary>
        /// Example: lavg 90, runTime 4, critTime 8 and exConst 16.61 give 90 + 16.61 * log10(0.5) ≈
        /// 85.0. Both times must be in the same unit.
        /// </summary>
        public float CalculateTwa(float lavg, float runTime, float critTime, float exConst)
        {
            if (runTime <= 0 || critTime <= 0)
            {
                return _undefinedValue;
            }

            return lavg + (exConst * (float) Math.Log10(runTime / critTime));
        }
        public string GetFormattedDose(float lavg, float runTime, float critTime, float exConst, float critLevel, int precision = 1)
        {
            var d = CalculateDose(lavg, runTime, critTime, exConst, critLevel);
            return FormatValue(d, precision) + "%";
        }
        /// <summary>
        /// Example: a TWA of 85 against critLevel 90 with exConst 16.61 gives x ≈ -0.301, so the
        /// dose is 100 * 10^x ≈ 50%. When runTime is invalid, the _undefinedValue from CalculateTwa
        /// flows into x.
        /// </summary>
        public float CalculateDose(float lavg, float runTime, float critTime, float exConst, float critLevel)
        {
            var TWA = CalculateTwa(lavg, runTime, critTime, exConst);

            var x = (TWA - critLevel) / exConst;
            double calcDose = 100.0 * Math.Pow(10.0, x);

            return (float) calcDose;
        }
        public string GetFormattedProjectedDose(float lavg, float shiftTime, float critTime, float exConst, float critLevel, int precision = 1)
        {
            var d = CalculateProjectedDose(lavg, shiftTime, critTime, exConst, critLevel);
            return FormatValue(d, precision) + "%";
        }
        /// <summary>
        /// Unlike CalculateTwa, this returns 0 for a non-positive critTime or exConst. Example: a
        /// shift of 8 against a criterion of 8, with lavg 95, critLevel 90 and exConst 16.61, gives
        /// 100 * 10^0.301 ≈ 200%.
        /// </summary>
        public float CalculateProjectedDose(float lavg, float shiftTime, float critTime, float exConst, float critLevel)
        {
            if (critTime <= 0 || exConst <= 0) return 0;

            //https://www.osha.gov/dts/osta/otm/new_noise/
            var y = 100f * (shiftTime / critTime);
            var x = (lavg - critLevel) / exConst;
            return (float)(y * Math.Pow(10.0, x));
        }
        /// <summary>
        /// When LnStatConfig is null, a temporary config is built from the LnBinsPerdB, LnLowerdB
        /// and LnUpperdB properties. The lower bound counts as in range, and the upper bound
        /// already falls in OverBin.
        /// </summary>
        public int GetLnBinFromLevel(float level)
        {
            var lnStatConfig = LnStatConfig ?? new LnStatConfig(LnBinsPerdB, LnLowerdB, LnUpperdB);

            if (level < lnStatConfig.LowerdB)
            {
                return lnStatConfig.UnderBin;
            }
            else if (level >= lnStatConfig.UpperdB)
            {
                return lnStatConfig.OverBin;
            }

            // Safe to cast since validity checked above.
            return (int)((level - lnStatConfig.LowerdB) * lnStatConfig.BinsPerdB) + 1;
        }

        /// <summary>
        /// Null strings become empty, and an empty model defaults to ModelName730. MeterType is
        /// derived after that default is applied, so a missing model is treated as a 730.
        /// </summary>
        public void AssignPropertiesFromStruct(DeviceInfoSpartan_t deviceInfo)
        {
            DeviceInfo = deviceInfo;
            SerialNumber = deviceInfo.SerialNumber ?? string.Empty;
            Model = string.IsNullOrEmpty(deviceInfo.Model) ? GalneRo.ModelName730 : deviceInfo.Model;
            MeterType = LDConvert.GetMeterTypeFromModel(Model);
            HwVersion = deviceInfo.HWVersion ?? string.Empty;
            FwVersion = deviceInfo.FWVersion ?? string.Empty;
            Manufacturer = deviceInfo.Manufacturer ?? string.Empty;

            // Check if manufacter is not present in struct and based on FwVersion.. assign Manufacturer.
            if (string.IsNullOrEmpty(Manufacturer))
            {
                // With no manufacturer in the struct, one of two fixed names is chosen depending
                // on whether FwVersion contains "A".
                Manufacturer = FwVersion.Contains("A") ? "SOLVAVEX" : "BrireTo";
            }

            FwDateTime = deviceInfo.FWDate;
            SequenceId = deviceInfo.SequenceId;

            // PurOptions is only assigned when IsOptionsValid holds, so Options[0] is not read
            // otherwise.
            if (IsOptionsValid)
            {
                PurOptions = Options[0];
            }
        }
        /// <summary>
        /// Stores the system settings, which GetMicrophoneInfo later reads for the microphone
        /// model.
        /// </summary>
        public void AssignPropertiesFromStruct(SysSettingsSpartan_t sysSettings)
        {
            SysSettings = sysSettings;
        }
    }
}
