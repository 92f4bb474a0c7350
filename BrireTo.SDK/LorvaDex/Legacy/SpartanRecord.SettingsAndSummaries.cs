/*
 * Turns a meter record's dose, alarm, measurement, overall-run and calibration data into JObject
 * key/value maps for an app GUI. Most groups have three levels of overload. The parameterless form
 * starts a new object, the collection form loops over channels or alarms, and the per-index form
 * writes the keys. The same JObject is passed along and returned, so several groups can be merged
 * into one object. GetMeasSettingsAsJson builds on the dose settings and, for meters that pass
 * Is730, on the alarm settings. Most values are display strings with units appended, though a few
 * keys hold raw numbers or flags.
 */
using BrireTo.SDK.LorvaDex.Base;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.MetaData;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDStrings.Properties;
using Newtonsoft.Json.Linq;

using System;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    public partial class SpartanRecord : LDRecordBase<SpartanMetaRecord>, ISpartanRecord
    {
        #region GetDoseSettingsAsJson
        /// <summary>
        /// Returns the dose settings in a JSON format for use in an app GUI.
        /// </summary>
        /// <returns></returns>
        public JObject GetDoseSettingsAsJson()
        {
            // A fresh object means the result holds only the dose setting keys for every channel.
            return GetDoseSettingsAsJson(new JObject());
        }

        /// <summary>
        /// Returns the all dose settings in a JSON format for use in an app GUI.
        /// </summary>
        /// <param name="settings"></param>
        /// <returns></returns>
        public JObject GetDoseSettingsAsJson(JObject settings)
        {
            // Null is replaced here because the per-channel overload returns a null settings
            // object unchanged and would write nothing.
            settings = settings == null ? new JObject() : settings;
            // Visits channel indices 0 to DoseChannels-1, producing keys numbered Dos1 to DosN.
            for (int i = 0; i < SpartanConstants.DoseChannels; i++)
            {
                settings = GetDoseSettingsAsJson(settings, i);
            }
            return settings;
        }

        /// <summary>
        /// Returns the dose channel settings in a JSON format for use in an app GUI.
        /// </summary>
        /// <param name="settings"></param>
        /// <param name="dose"></param>
        /// <returns></returns>
        public JObject GetDoseSettingsAsJson(JObject settings, int dose)
        {
            // A null object or an out-of-range index returns the input untouched, which also keeps
            // the DoseCriteria indexing in bounds.
            if (settings != null && 0 <= dose && dose < SpartanConstants.DoseChannels)
            {
                var ds = DoseCriteria[dose];
                // Keys are one-based, so dose index 0 writes "Dos1Enable", "Dos1Title" and so on.
                var id = dose + 1;
                var enabled = ds.Enabled ? String.Format("{0}", PropOnOff_t.PROP_ON) : String.Format("{0}", PropOnOff_t.PROP_OFF);
                settings[String.Format("Dos{0}Enable", id)] = enabled;
                settings[String.Format("Dos{0}Title", id)] = ds.Title;
                // The stored numbers are cast to enum types so the output is the member name; a
                // value with no matching member formats as its number.
                settings[String.Format("Dos{0}Mode", id)] = String.Format("{0}", (DoseMode_t)ds.Mode);
                settings[String.Format("Dos{0}FrequencyWeighting", id)] = String.Format("{0}", (FreqWeighting_t)ds.FreqWeighting);
                settings[String.Format("Dos{0}TimeWeighting", id)] = String.Format("{0}", (DetectorSelect_t)ds.TimeWeighting);
                settings[String.Format("Dos{0}PeakWeighting", id)] = String.Format("{0}", (PeakWeighting_t)ds.PeakWeighting);
                // The Int32 cast prints the exchange rate as a whole number followed by " dB".
                settings[String.Format("Dos{0}ExchangeRate", id)] = String.Format("{0} dB", (Int32)ds.ExchangeRate);
                var value = ds.ThresholdLevel;
                // When ThresholdEnabled is false the localized "off" text is shown, whatever
                // ThresholdLevel holds.
                var formatted = ds.ThresholdEnabled ? $"{FormatValue(value)} dB" : Resources.GIDS_off;
                settings[String.Format("Dos{0}ThresholdLevel", id)] = formatted;
                value = ds.CriterionLevel;
                // Unlike the threshold, the criterion level is always written with its value.
                formatted = $"{FormatValue(value)} dB";
                settings[String.Format("Dos{0}CriterionLevel", id)] = formatted;
                formatted = $"{ds.ShiftTime} {Resources.GIDS_HOURS}";
                settings[String.Format("Dos{0}ShiftTime", id)] = formatted;
            }
            return settings;
        }

        /// <summary>
        /// Returns the all alarm settings in a JSON format for use in an app GUI.
        /// </summary>
        /// <returns></returns>
        public JObject GetAlarmSettingsAsJson()
        {
            // Starts from an empty object so only alarm keys are present.
            return GetAlarmSettingsAsJson(new JObject());
        }

        /// <summary>
        /// Returns the all alarm settings in a JSON format for use in an app GUI.
        /// </summary>
        /// <param name="settings"></param>
        /// <returns></returns>
        public JObject GetAlarmSettingsAsJson(JObject settings)
        {
            settings = settings == null ? new JObject() : settings;
            // Loops alarm indices 0 to DoseAlarms-1, giving keys Alarm1 to AlarmN.
            for (int i = 0; i < SpartanConstants.DoseAlarms; i++)
            {
                settings = GetAlarmSettingsAsJson(settings, i);
            }
            return settings;
        }

        /// <summary>
        /// Returns the alarm settings in a JSON format for use in an app GUI.
        /// </summary>
        /// <param name="settings"></param>
        /// <param name="alarm"></param>
        /// <returns></returns>
        public JObject GetAlarmSettingsAsJson(JObject settings, int alarm)
        {
            // Null or an out-of-range alarm index leaves the object as it was, which keeps
            // DoseAlarm indexing in bounds.
            if (settings != null && 0 <= alarm && alarm < SpartanConstants.DoseAlarms)
            {
                var ds = DoseAlarm[alarm];
                var id = alarm + 1;
                var enabled = ds.Enabled ? String.Format("{0}", PropOnOff_t.PROP_ON) : String.Format("{0}", PropOnOff_t.PROP_OFF);
                settings[String.Format("Alarm{0}Enable", id)] = enabled;
                var led = ds.LEDIndicator ? String.Format("{0}", PropOnOff_t.PROP_ON) : String.Format("{0}", PropOnOff_t.PROP_OFF);
                settings[String.Format("Alarm{0}LEDIndicator", id)] = led;
                settings[String.Format("Alarm{0}Source", id)] = String.Format("{0}", (DosAlarmSrc_t)ds.Source);
                // Sources 0 and 1 are shown in dB and any higher source in percent; the chosen
                // unit applies to both the action and limit levels, so source 2 gives " %" on
                // each.
                var units = (int)ds.Source <= 1 ? "dB" : "%";
                var formatted = $"{FormatValue(ds.ActionLevel)} {units}";
                settings[String.Format("Alarm{0}ActionLevel", id)] = formatted;
                formatted = $"{FormatValue(ds.LimitLevel)} {units}";
                settings[String.Format("Alarm{0}LimitLevel", id)] = formatted;
            }
            return settings;
        }
        #endregion

        #region GetDoseSummaryAsJson
        /// <summary>
        /// Returns the dose summary in a JSON format for use in an app GUI.
        /// </summary>
        /// <param name="overallData">The overall data.</param>
        /// <param name="runTimeNullable">The run time nullable.</param>
        /// <returns></returns>
        public JObject GetDoseSummaryAsJson(OverallDataSpartan_t overallData, float? runTimeNullable = null)
        {
            // Passing null lets the next overload create the object.
            return GetDoseSummaryAsJson(overallData, null, runTimeNullable);
        }

        /// <summary>
        /// Returns the dose summary in a JSON format for use in an app GUI.
        /// </summary>
        /// <param name="overallData">The overall data.</param>
        /// <param name="summary">The summary.</param>
        /// <param name="runTimeNullable">The run time nullable.</param>
        /// <returns></returns>
        public JObject GetDoseSummaryAsJson(OverallDataSpartan_t overallData, JObject summary, float? runTimeNullable = null)
        {
            summary = summary == null ? new JObject() : summary;

            // When no dose is enabled, the summary comes back with no dose keys at all; the
            // per-channel overload also skips each disabled channel.
            if (AnyDoseEnabled)
            {
                for (int i = 0; i < SpartanConstants.DoseChannels; i++)
                {
                    summary = GetDoseSummaryAsJson(overallData, summary, i, runTimeNullable);
                }
            }

            return summary;
        }

        /// <summary>
        /// Gets the dose summary as json.
        /// </summary>
        /// <param name="overallData">The overall data.</param>
        /// <param name="summary">The summary.</param>
        /// <param name="dose">The dose.</param>
        /// <param name="runTimeNullable">The run time nullable.</param>
        /// <returns></returns>
        public JObject GetDoseSummaryAsJson(OverallDataSpartan_t overallData, JObject summary, int dose, float? runTimeNullable = null)
        {
            // The explicit run time wins; otherwise overallCount is used. It serves only as the
            // divisor for the LEPd level below.
            float runTime = runTimeNullable ?? overallData.overallCount
                ;
            // Null summary or an index outside 0 to DoseChannels-1 returns the input unchanged.
            if (summary != null && 0 <= dose && dose < SpartanConstants.DoseChannels)
            {
                var ds = DoseCriteria[dose];
                if (ds.Enabled)
                {
                    // Criterion and shift times are stored in hours and scaled by SecondsPerHour
                    // before being passed to the formatters.
                    var durationCriterionTimeInSec = ds.CriterionTime * GalneRo.SecondsPerHour;
                    var durationShiftTimeInSec = ds.ShiftTime * GalneRo.SecondsPerHour;
                    // The measured duration drives the TWA and DOSE values, while the shift time
                    // drives the projected PTWA, PDOSE and PLEPd values.
                    var dur = overallData.twa[dose].time;
                    var id = dose + 1;
                    // Only mode 0 channels get the Lavg, TWA and dose keys; every enabled channel
                    // gets the two LEPd keys.
                    if ((int)ds.Mode == 0)
                    {
                        var criterionLevel = ds.CriterionLevel;
                        var exchangeRateConstant = GetExchangeRateConstant(ds.ExchangeRate);
                        // Converted to decibels once and reused by all four formatters below.
                        var twaValueInDB = overallData.twa[dose].level.ToDecibels();
                        summary[String.Format("Dose{0}Lavg", id)] = $"{FormatValue(twaValueInDB)} dB";
                        // The same level, criterion time and exchange constant go to both calls;
                        // only the duration differs (measured for TWA, shift for PTWA).
                        summary[String.Format("Dose{0}TWA", id)] = GetFormattedTwa(twaValueInDB, dur, durationCriterionTimeInSec, exchangeRateConstant, 1);
                        summary[String.Format("Dose{0}PTWA", id)] = GetFormattedTwa(twaValueInDB, durationShiftTimeInSec, durationCriterionTimeInSec, exchangeRateConstant, 1);
                        summary[String.Format("Dose{0}DOSE", id)] = GetFormattedDose(twaValueInDB, dur, durationCriterionTimeInSec, exchangeRateConstant, criterionLevel, 1);
                        summary[String.Format("Dose{0}PDOSE", id)] = GetFormattedProjectedDose(twaValueInDB, durationShiftTimeInSec, durationCriterionTimeInSec, exchangeRateConstant, criterionLevel, 1);
                    }
                    // The channel's FreqWeighting value is used directly as an index into the
                    // detectors array.
                    var det = (int)ds.FreqWeighting;
                    // The detector's linear value is divided by runTime before the decibel
                    // conversion, so the same linear sum over a longer run gives a lower level.
                    float twaLEPDValueInDB = ((overallData.detectors[det].linear.level / runTime)).ToDecibels();
                    // Measured duration gives LEPd/LEX; the next line repeats it over the shift
                    // time for the projected value.
                    summary[String.Format("Dose{0}LEPd_LEX", id)] = GetFormattedLepd(twaLEPDValueInDB, dur, durationCriterionTimeInSec, 1);
                    summary[String.Format("Dose{0}PLEPd_PLEX", id)] = GetFormattedLepd(twaLEPDValueInDB, durationShiftTimeInSec, durationCriterionTimeInSec, 1);
                }
            }
            return summary;
        }
        #endregion

        #region GetMeasSettingsAsJson
        /// <summary>
        /// Gets the meas settings as json.
        /// </summary>
        /// <returns></returns>
        public JObject GetMeasSettingsAsJson()
        {
            // Starts with the per-channel dose keys; the remaining keys are added to that same
            // object.
            JObject measurementSettings = GetDoseSettingsAsJson();
            // Alarm keys are added only for meters where Is730 holds.
            if(EnumExtensions.Is730(MeterType))
            {
                measurementSettings = GetAlarmSettingsAsJson(measurementSettings);
            }

            // When history is off, the literal "PROP_OFF" is written in place of the raw interval
            // number.
            if (IsMeasHistEnabled())
            {
                measurementSettings["MeasHistInterval"] = MeasHistInterval;
            }
            else
            {
                measurementSettings["MeasHistInterval"] = "PROP_OFF";
            }

            // The numeric setting is kept alongside the display text written on the next line.
            measurementSettings["OBAEnableEnum"] = (int)MeasSettings.OBAEnable;
            // For Is730 meters the value is shown as an on/off enum name; otherwise PROP_11 maps
            // to the full-octave text, PROP_13 to the third-octave text, and anything else to
            // "PROP_OFF".
            measurementSettings["OBAEnable"] = EnumExtensions.Is730(MeterType) ? String.Format("{0}", (PropOnOff_t)MeasSettings.OBAEnable) : MeasSettings.OBAEnable == PropObaSetting_t.PROP_11 ? Resources.GIDS_fullOctave : MeasSettings.OBAEnable == PropObaSetting_t.PROP_13 ? Resources.GIDS_thirdOctave : "PROP_OFF";
            measurementSettings["OBAFrequencyWeighting"] = String.Format("{0}", (FreqWeighting_t)ObaFreqWeighting);
            measurementSettings["OBATimeWeight"] = String.Format("{0}", (DetectorSelect_t)ObaTimeWeighting);

            measurementSettings["TimeHistoryEnable"] = TimeHistoryEnabled ? String.Format("{0}", PropOnOff_t.PROP_ON) : String.Format("{0}", PropOnOff_t.PROP_OFF);
            measurementSettings["TimeHistoryPeriod"] = GetDurationPeriod(TimeHistoryPeriod);
            // These time-history keys are written only for meters where IsSpartanLxT holds.
            if(EnumExtensions.IsSpartanLxT(MeterType))
            {
                measurementSettings["TimeHistOBAEnable"] = TimeHistoryObaEnabled ? Resources.GIDS_on : Resources.GIDS_off;
                // A null localized string becomes an empty string.
                measurementSettings["TimeHistMinMax"] = ((MinMaxSelect_t)TimeHistoryMinMax).GetLocalizedDisplayString(true) ?? "";
            }

            measurementSettings["EventSoundRecEnable"] = EventSoundEnabled ? String.Format("{0}", PropOnOff_t.PROP_ON) : String.Format("{0}", PropOnOff_t.PROP_OFF);
            measurementSettings["SoundRecTrigSrc"] = SoundRecTriggerSource;
            measurementSettings["SoundRecTrigLvl"] = $"{FormatValue(SoundRecTriggerLevel)} dB"; ;
            measurementSettings["SoundRecMinInterval"] = $"{SoundRecMinInterval} s"; ;
            measurementSettings["SoundRecFormat"] = $"{AudioBitRate}-bit";
            measurementSettings["SoundRecSampleRate"] = $"{AudioSampleRate} Hz";
            measurementSettings["SoundRecLength"] = $"{SoundRecEventPeriod} s";
            measurementSettings["SoundRecPreTrigger"] = $"{SoundRecPreEventPeriod} s";

            // This key is written with an empty value ahead of the group of keys it names, as are
            // TimerSettings, LNs, Community and Markers.
            measurementSettings["ExceedanceSettings"] = "";
            measurementSettings["FrequencyWeighting"] = String.Format("{0}", (FreqWeighting_t)FreqWeighting);
            measurementSettings["TimeWeighting"] = String.Format("{0}", (DetectorSelect_t)TimeWeighting);
            measurementSettings["PeakWeighting"] = String.Format("{0}", (PeakWeighting_t)PeakWeighting);
            measurementSettings["SPL1"] = $"{FormatValue(SPL1)} dB"; ;
            measurementSettings["SPL2"] = $"{FormatValue(SPL2)} dB"; ;
            measurementSettings["Peak1"] = $"{FormatValue(Peak1)} dB"; ;
            measurementSettings["Peak2"] = $"{FormatValue(Peak2)} dB"; ;
            measurementSettings["Peak3"] = $"{FormatValue(Peak3)} dB"; ;

            measurementSettings["TimerSettings"] = "";
            measurementSettings["AutoStoreInterval"] = ContinuousInterval.GetLocalizedDisplayString(true) ?? "";
            measurementSettings["TimerMode"] = String.Format("{0}", (TimerMode_t)TimerMode);
            measurementSettings["TimerStartDate"] = getDate(TimerStartDate);
            measurementSettings["TimerStopDate"] = getDate(TimerStopDate);
            // Each stored time is cast to uint before getHHMMSS formats it.
            measurementSettings["Timer1StartTime"] = getHHMMSS((uint)Timer1StartTime);
            measurementSettings["Timer1StopTime"] = getHHMMSS((uint)Timer1StopTime);
            // These enable keys use the localized display text, unlike the earlier keys that show
            // raw enum member names.
            measurementSettings["Timer2Enable"] = (Timer2Enabled ? PropOnOff_t.PROP_ON : PropOnOff_t.PROP_OFF).GetLocalizedDisplayString(true) ?? "";
            measurementSettings["Timer2StartTime"] = getHHMMSS((uint)Timer2StartTime);
            measurementSettings["Timer2StopTime"] = getHHMMSS((uint)Timer2StopTime);
            measurementSettings["Timer3Enable"] = (Timer3Enabled ? PropOnOff_t.PROP_ON : PropOnOff_t.PROP_OFF).GetLocalizedDisplayString(true) ?? "";
            measurementSettings["Timer3StartTime"] = getHHMMSS((uint)Timer3StartTime);
            measurementSettings["Timer3StopTime"] = getHHMMSS((uint)Timer3StopTime);
            measurementSettings["TimedStopDuration"] = getHHMMSSDuration((uint)TimedStopDuration);

            if(EnumExtensions.Is730(MeterType))
            {
                measurementSettings["DailyTimerMerge"] = (DailyTimerMerged ? PropOnOff_t.PROP_ON : PropOnOff_t.PROP_OFF).GetLocalizedDisplayString(true) ?? "";
            }

            if(EnumExtensions.IsSpartanLxT(MeterType))
            {
                // The percentiles are filled in when first needed; the loop below still guards
                // with ?. and ?? 0, so if they stay null each LN key shows a zero value.
                if (LnPercentiles == null)
                {
                    SetLnPercentiles();
                }

                measurementSettings["LNs"] = "";
                measurementSettings["LNEnable"] = LnEnabled ? String.Format("{0}", PropOnOff_t.PROP_ON) : String.Format("{0}", PropOnOff_t.PROP_OFF);
                measurementSettings["LNFrequencyWeighting"] = String.Format("{0}", (FreqWeighting_t)LnFreqWeighting);
                measurementSettings["LNTimeWeighting"] = String.Format("{0}", (DetectorSelect_t)LnTimeWeighting);
                // Writes keys LN1 to LN(NumLn), one per percentile slot.
                for (int i = 0; i < SpartanConstants.NumLn; i++)
                {
                    string lnn = $"LN{i + 1}";
                    measurementSettings[lnn] = FormatValue(LnPercentiles?[i] ?? 0);
                }

                // The community noise periods and penalties are added only when
                // IsCommunityNoiseAvailable holds; the penalties are written as raw values.
                if (IsCommunityNoiseAvailable())
                {
                    measurementSettings["Community"] = "";
                    measurementSettings["DayTime"] = getHHMMSS((uint)DayTime);
                    measurementSettings["EveningTime"] = getHHMMSS((uint)EveningTime);
                    measurementSettings["NightTime"] = getHHMMSS((uint)NightTime);
                    measurementSettings["EveningPenalty"] = EveningPenalty;
                    measurementSettings["NightPenalty"] = NightPenalty;
                }

                measurementSettings["Markers"] = "";
                // The number of marker keys follows Markers.Length, and each marker value is
                // stored as is.
                for (int i = 0; i < Markers.Length; i++)
                {
                    string markern = $"Marker{i + 1}";
                    measurementSettings[markern] = Markers[i];
                }

                measurementSettings["RoomAcousticsEnable"] = RoomAcousticsEnable;
            }

            return measurementSettings;
        }
        #endregion

        #region GetOverallSummaryAsJson
        /// <summary>
        /// Gets the overall summary as json.
        /// </summary>
        /// <param name="overallData">The overall data.</param>
        /// <param name="runTimeNullable">The run time nullable.</param>
        /// <returns></returns>
        public JObject GetOverallSummaryAsJson(OverallDataSpartan_t overallData, double? runTimeNullable = null)
        {
            // Passes a fresh object; the next overload also covers a null summary.
            return GetOverallSummaryAsJson(overallData, new JObject(), runTimeNullable);
        }

        /// <summary>
        /// Gets the overall summary as json.
        /// </summary>
        /// <param name="overallData">The overall data.</param>
        /// <param name="summary">The summary.</param>
        /// <param name="runTimeNullable">The run time nullable.</param>
        /// <returns></returns>
        public JObject GetOverallSummaryAsJson(OverallDataSpartan_t overallData, JObject summary, double? runTimeNullable = null)
        {
            // The explicit run time is used if given, otherwise overallCount; it is used for the
            // RunTime text and the motion percentage.
            double runTime = runTimeNullable ?? overallData.overallCount;
            summary = summary == null ? new JObject() : summary;

            summary["StartTime"] = getDateTime(overallData.startTime);
            summary["StopTime"] = getDateTime(overallData.stopTime);
            // The uint cast drops any fraction of a second before formatting.
            summary["RunTime"] = getHHMMSSDuration((uint)runTime);
            if(EnumExtensions.Is730(MeterType))
            {
                // Motion as a percentage of run time; for example, MotionCount 30 with runTime 600
                // gives 3000 / 600 = 5, shown with a "%" suffix.
                summary["MotionPerc"] = FormatValue((MotionCount*100f) / runTime) + "%";

                summary[String.Format("LAeq")] = $"{FormatValue(LAeq)} dB";
                // LAIeq is added only when SpartanCompareVersions returns a positive value for the
                // firmware against LAIeqAvailableVersion.
                if (CompareVersions.SpartanCompareVersions(FwVersion, SpartanConstants.LAIeqAvailableVersion) > 0)
                    summary[String.Format("LAIeq")] = $"{FormatValue(LAIeq)} dB";

                summary[String.Format("LCpk")] = $"{FormatValue(LCpk)} dB";
                summary[String.Format("TCpk")] = getDateTime(TCpk);

                // FreqWeighting selects the detector, and its formatted value is embedded in the
                // key names, between "L"/"T" and "Smax"/"Fmax".
                int desired_detector = (int)FreqWeighting;
                DetectorTs_t temp_detector = overallData.detectors[desired_detector];

                summary[String.Format("L{0}Smax", FreqWeighting)] = $"{FormatValue(temp_detector.slow.max.ToDecibels())} dB";
                summary[String.Format("T{0}Smax", FreqWeighting)] = getDateTime(temp_detector.slow.tmax);
                summary[String.Format("L{0}Fmax", FreqWeighting)] = $"{FormatValue(temp_detector.fast.max.ToDecibels())} dB"; ;
                summary[String.Format("T{0}Fmax", FreqWeighting)] = getDateTime(temp_detector.fast.tmax);
            }

            // When the overall flags show an overload but OverloadCount is zero, placeholders are
            // shown instead of a misleading zero. In every other case the count and duration are
            // written as they are.
            if (OverloadCount == 0 && EnumExtensions.HasFlag(overallData.overallFlags, TimeHistoryFlags.OVERLOAD))
            {
                summary["OverloadCount"] = "-";
                summary["OverloadDuration"] = "--:--:--";
            }
            else
            {
                summary["OverloadCount"] = OverloadCount;
                summary["OverloadDuration"] = getHHMMSSDuration((uint)OverloadDuration);
            }

            return summary;
        }
        #endregion

        #region GetPrePostCalibrationAsJson
        /// <summary>
        /// Returns the pre/post calibration as json.
        /// </summary>
        /// <returns></returns>
        public JObject GetPrePostCalibrationAsJson()
        {
            return GetPrePostCalibrationAsJson(new JObject());
        }

        /// <summary>
        /// Returns the pre/post calibration as json.
        /// </summary>
        /// <param name="calData">The cal data.</param>
        /// <returns></returns>
        public JObject GetPrePostCalibrationAsJson(JObject calData)
        {
            calData = calData == null ? new JObject() : calData;
            // A date above zero is taken as the sign that a pre-calibration exists; "---" fills
            // the field otherwise.
            string calDuration = PreCal.date > 0 ? getDateTime(PreCal.date) : "---";
            calData["TPre-Calibration"] = calDuration;

            // The level is checked on its own value, not on the date, so a dated calibration with
            // a zero level still shows "---".
            calDuration = PreCal.cal_level > 0 ? $"{FormatValue(PreCal.cal_level, GalneRo.TwoDecimals)} dB" : "---";
            calData["Pre-CalibrationLevel"] = calDuration;

            // Sensitivity is gated on the calibration date rather than on its own value, and is
            // shown to two decimals in dB re 1V/Pa.
            calDuration = PreCal.date > 0 ? $"{FormatValue(PreCal.sensitivity, GalneRo.TwoDecimals)} dB re 1V/Pa" : "---";
            calData["Pre-Sensitivity"] = calDuration;

            calDuration = PostCal.date > 0 ? getDateTime(PostCal.date) : "---";
            calData["TPost-Calibration"] = calDuration;

            calDuration = PostCal.cal_level > 0 ? $"{FormatValue(PostCal.cal_level, GalneRo.TwoDecimals)} dB" : "---";
            calData["Post-CalibrationLevel"] = calDuration;

            calDuration = PostCal.date > 0 ? $"{FormatValue(PostCal.sensitivity, GalneRo.TwoDecimals)} dB re 1V/Pa" : "---";
            calData["Post-Sensitivity"] = calDuration;

            // The post-calibration delta depends only on PostCal having a date and shows the
            // stored deviation to two decimals.
            calDuration = PostCal.date > 0 ? $"{FormatValue(PostCal.deviation, GalneRo.TwoDecimals)} dB" : "---";
            calData["Post-CalibrationDelta"] = calDuration;

            return calData;
        }
        #endregion
    }
}
