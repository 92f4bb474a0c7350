/*
 * Assembles one Newtonsoft JSON tree that summarises a meter record's overall measurement, rooted
 * at an "OverallFile" object that holds locale, meter identity, settings and, when overall
 * detector data exist, summary, overload, dose, exposure, exceedance, statistics, community-noise,
 * under-range and band sections. The single method pulls values from fields and helpers declared
 * elsewhere in the partial class and places each result under a fixed key. Most labelled results
 * go into a flat "overallData" object. LxT meters also get HTML-keyed copies for display. The
 * built tree is cached on the record, so every section reflects the record's state at the first
 * successful call.
 */
using System;
using System.Linq;
using System.Numerics;
using System.Globalization;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Base;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.MetaData;

using BrireTo.SDK.LorvaDex.Utilities;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    public partial class SpartanRecord : LDRecordBase<SpartanMetaRecord>, ISpartanRecord
    {
        /// <summary>
        /// Builds the overall-summary JSON once and caches it in _overallFileJson, so later calls
        /// return the same object even if record fields change. If any step throws, the exception
        /// is swallowed and the partly filled object is returned for that call only; the cache is
        /// cleared so a later call rebuilds it.
        /// </summary>
        public virtual JObject GetOverallDataJson()
        {
            if (_overallFileJson == null)
            {
                try
                {
                    // Only the octave-band section near the end reads this flag, where it picks
                    // how many bins the first band range spans.
                    var is730 = MeterType.Is730();
                    // The cache field is assigned before any content is added; if a step further
                    // down fails, the catch below clears it so a later call rebuilds it.
                    _overallFileJson = new JObject();
                    var jRoot = new JObject();
                    _overallFileJson["OverallFile"] = jRoot;

                    // The locale tag is chosen only from the current culture's decimal separator:
                    // a period gives "en-US" and any other separator gives "fr-FR". A German
                    // system using a comma would therefore be reported as "fr-FR".
                    var culture = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator == "." ? "en-US" : "fr-FR";
                    var cultureInfo = CultureInfo.GetCultureInfo(culture);
                    jRoot["locale"] = culture;

                    // Serialising DeviceInfo first copies all of its public properties into the
                    // meter object. The assignments below then overwrite some of those keys, such
                    // as Model and Sensitivity, with formatted values and add record-level keys
                    // that DeviceInfo does not carry.
                    var jMeter = JObject.FromObject(DeviceInfo);
                    jRoot["meter"] = jMeter;

                    var model = MeterType.GetFullModelString();
                    // Any "A" anywhere in the firmware version string selects the SOLVAVEX
                    // branding for both the model text and the fallback manufacturer.
                    var isSolvavex = DeviceInfo.FWVersion.Contains("A");
                    if (isSolvavex)
                    {
                        // Replace is case-sensitive, so only the exact text "Spartan" in the model
                        // string is rebranded; other casings stay unchanged.
                        model = model.Replace("Spartan", "SOLVAVEX");
                    }

                    jMeter["Model"] = model;
                    jMeter["FWVersion"] = DeviceInfo.FWVersion;
                    jMeter["HWVersion"] = DeviceInfo.HWVersion;
                    jMeter["SerialNumber"] = DeviceInfo.SerialNumber;
                    // The "00.00" pattern forces at least two integer digits and two decimals. For
                    // example, 5.3 becomes "05.30 dB" and -26.5 becomes "-26.50 dB", with the
                    // current culture's decimal separator.
                    jMeter["Sensitivity"] = string.Format("{0:00.00} dB", DeviceInfo.Sensitivity);
                    // A manufacturer stored on the device wins. Only a null or empty value falls
                    // back to the firmware-based branding chosen above.
                    jMeter["Manufacturer"] = !string.IsNullOrEmpty(DeviceInfo.Manufacturer) ? DeviceInfo.Manufacturer : isSolvavex ? "SOLVAVEX" : "BrireTo";
                    jMeter["User"] = User;
                    jMeter["JobDescription"] = JobDescription;
                    jMeter["Location"] = Location;
                    jMeter["Notes"] = GenInfoNote;
                    jMeter["UniqueFileId"] = UniqueFileId;

                    // When the device reports no options, eight zero entries are written, so
                    // consumers always see an array rather than null.
                    jMeter["Options"] = JArray.FromObject(DeviceInfo.Options ?? new uint[8]);

                    // Issues are joined with newline characters into one string, and the key is
                    // written only when at least one issue exists.
                    if (Issues.Any())
                    {
                        // This is for debugging purposes only //
                        jMeter["Issues"] = string.Join("\n", Issues);
                    }

                    var jSettings = new JObject();
                    jRoot["settings"] = jSettings;

                    // The helper fills the freshly attached settings object in place. The
                    // "system", "meas" and "agencySeal" keys are assigned after it, so they
                    // replace any value it may have written under the same names.
                    this.GetSettingsFromRecord(jRoot["settings"] as JObject);

                    // Enum-valued settings pass through string.Format, which writes the enum
                    // member name. CalLevel uses two decimals in the current culture, e.g. 114
                    // becomes "114.00".
                    jSettings["system"] = new JObject
                    {
                        ["UserDefinedName"] = SysSettings.UserDefinedName,
                        ["DeviceDescription"] = DeviceDesc,
                        ["Language"] = string.Format("{0}", SysSettings.Language),
                        ["DecimalChar"] = SysSettings.DecimalChar == DecimalFormat.PERIOD ? LDStrings.Properties.Resources.GIDS_decimalPoint : LDStrings.Properties.Resources.GIDS_comma,
                        ["AutoOffTime"] = string.Format("{0}",SysSettings.AutoOffTime),
                        ["CalLevel"] = string.Format("{0:F2}", SysSettings.CalLevel),
                        ["Overload"] = NFOverload,
                        ["dBReference"] = SysSettings.dBReference,
                        ["MicModel"] = SysSettings.MicModel,
                        ["MicSerial"] = SysSettings.MicSerial,
                        ["CorrSelect"] = ((CorrSelect)SysSettings.CorrSelect).GetLocalizedDisplayString(),
                        ["PreampType"] = PreampName,
                        ["PreampSerial"] = SysSettings.PreampSerial,
                        ["AutoStoreEnable"] = string.Format("{0}", SysSettings.AutoStoreEnable),
                        ["Backlight"] = string.Format("{0}", SysSettings.Backlight)
                    };

                    jSettings["meas"] = GetMeasSettingsAsJson();
                    if (AgencyInfo != null)
                    {
                        // The agency seal section appears only when the record carries agency
                        // information. Otherwise the key is absent rather than null.
                        jSettings["agencySeal"] = GetAgencyInfoAsJson(AgencyInfo);
                    }

                    // The record count is reported only when time history is enabled and overall
                    // detector data exist. Any other case writes the literal "NA".
                    var jFileInfo = new JObject
                    {
                        ["TimeHistRecords"] = (TimeHistoryEnabled) && (OverallData.detectors != null) ? $"{this.TimeHistory.Count} Records" : "NA",
                    };

                    // Without overall detector data, every section in this block is skipped. The
                    // output then holds only locale, meter, settings and an overallData object
                    // with TimeHistRecords alone.
                    if (OverallData.detectors != null)
                    {
                        // The exposure math below divides the detector energy by this count and
                        // swaps it for the 8- and 40-hour second constants. The count is therefore
                        // treated as elapsed seconds, and it also drives the formatted RunTime.
                        var runTime = OverallData.overallCount;
                        var jSummary = GetOverallSummaryAsJson(OverallData, runTime);

                        // The summary is replaced by whatever the calibration helper returns, so
                        // the stored summary and the overload keys copied next come from that
                        // returned object.
                        jSummary = GetPrePostCalibrationAsJson(jSummary);
                        jRoot["summary"] = jSummary;

                        // The overload section reuses the summary's own tokens. If the summary
                        // lacks either key, the copied value is null.
                        var jOver = new JObject
                        {
                            ["OverloadCount"] = jSummary["OverloadCount"],
                            ["OverloadDuration"] = jSummary["OverloadDuration"]
                        };

                        jRoot["Overload"] = jOver;
                        var jDose = GetDoseSummaryAsJson(OverallData, runTime);

                        jRoot["dose"] = jDose;

                        jFileInfo["FileName"] = DataFileName;
                        jFileInfo["StartTime"] = getDateTime(OverallData.startTime);
                        jFileInfo["StopTime"] = getDateTime(OverallData.stopTime);

                        // numerical addition for csv output //
                        jFileInfo["RunTime"] = runTime.GetFormattedDuration(includeDecimalPart: false,
                                                                            noHours: false, under24: false);
                        // The motion percentage divides motion counts by run time. For example, 30
                        // motion counts over 120 gives 30*100/120 = 25, written as "25%" after
                        // FormatValue. A zero run time writes a formatted zero instead of
                        // dividing.
                        jFileInfo["MotionPerc"] = runTime > 0
                            ? FormatValue(OverallData.overallMotionCount * 100f / runTime) + "%"
                            : FormatValue(0) + "%";


                        // Measurement-history records are counted only for LxT meters that report
                        // history as available. Every other meter gets 0.
                        jFileInfo["MeasHistRecords"] = MeterType.IsSpartanLxT() && IsMeasHistAvailable()
                            ? Intervals.Count
                            : 0;

                        // SEL adds the decibel form of the run time to Leq. A zero run time, or
                        // any result that is not above zero, is shown as "---".
                        var sel = runTime > 0 ? Leq + ((float)runTime).ToDecibels() : 0;
                        var selString = sel > 0 ? $"{FormatValue(sel)} dB" : "---";
                        jFileInfo["SEL"] = selString;

                        // The linear level of the detector selected by the current frequency
                        // weighting, divided by run time, gives a mean per second. Every exposure
                        // below scales this one value, so they all share the same weighting and
                        // the same zero-run-time guard.
                        var Esec = runTime > 0 ? OverallData.detectors[(int)FreqWeighting].linear.level / runTime : 0;
                        // The total exposure multiplies the mean back by the actual run time. The
                        // 8-hour and 40-hour variants below differ only in replacing run time with
                        // a fixed number of seconds, so they project the measured mean onto a
                        // standard period whatever the real duration was.
                        double exposure = runTime > 0 ? Esec * GalneRo.TwentyMicroPaSquared * runTime : 0;
                        var exposureString = exposure > 0 ? $"{FormatValue(exposure, 1, 0)} Pa²s" : "---";
                        jFileInfo["E (Pa2s)"] = exposureString;

                        exposure = runTime > 0 ? Esec * GalneRo.TwentyMicroPaSquared * GalneRo.SecondsPer8Hours : 0;
                        exposureString = exposure > 0 ? $"{FormatValue(exposure, 1, 0)} Pa²s" : "---";
                        jFileInfo["E8 (Pa2s)"] = exposureString;

                        exposure = runTime > 0 ? Esec * GalneRo.TwentyMicroPaSquared * GalneRo.SecondsPer40Hours : 0;
                        exposureString = exposure > 0 ? $"{FormatValue(exposure, 1, 0)} Pa²s" : "---";
                        jFileInfo["E40 (Pa2s)"] = exposureString;

                        // The Pa²h variants divide by seconds per hour. The cast in the next two
                        // ratios makes the division floating-point.
                        exposure = runTime > 0 ? Esec * GalneRo.TwentyMicroPaSquared * runTime / GalneRo.SecondsPerHour : 0;
                        exposureString = exposure > 0 ? $"{FormatValue(exposure, 1, 0)} Pa²h" : "---";
                        jFileInfo["E (Pa2h)"] = exposureString;

                        exposure = runTime > 0 ? Esec * GalneRo.TwentyMicroPaSquared * (GalneRo.SecondsPer8Hours / (float)GalneRo.SecondsPerHour) : 0;
                        exposureString = exposure > 0 ? $"{FormatValue(exposure, 1, 0)} Pa²h" : "---";
                        jFileInfo["E8 (Pa2h)"] = exposureString;

                        exposure = runTime > 0 ? Esec * GalneRo.TwentyMicroPaSquared * (GalneRo.SecondsPer40Hours / (float)GalneRo.SecondsPerHour) : 0;
                        exposureString = exposure > 0 ? $"{FormatValue(exposure, 1, 0)} Pa²h" : "---";
                        jFileInfo["E40 (Pa2h)"] = exposureString;

                        // These are the same seven exposure strings, re-keyed with HTML span and
                        // subscript markup naming the frequency weighting, for display-oriented
                        // consumers.
                        var jDescExposure = new JObject
                        {
                            [$"<span>SEL</span><sub>{FreqWeighting}</sub>"] = jFileInfo["SEL"],
                            [$"<span>E</span><sub>{FreqWeighting}</sub><span> (Pa²s)</span>"] = jFileInfo["E (Pa2s)"],
                            [$"<span>E</span><sub>{FreqWeighting},8 h</sub><span> (Pa²s)</span>"] = jFileInfo["E8 (Pa2s)"],
                            [$"<span>E</span><sub>{FreqWeighting},40 h</sub><span> (Pa²s)</span>"] = jFileInfo["E40 (Pa2s)"],
                            [$"<span>E</span><sub>{FreqWeighting}</sub><span> (Pa²h)</span>"] = jFileInfo["E (Pa2h)"],
                            [$"<span>E</span><sub>{FreqWeighting},8 h</sub><span> (Pa²h)</span>"] = jFileInfo["E8 (Pa2h)"],
                            [$"<span>E</span><sub>{FreqWeighting},40 h</sub><span> (Pa²h)</span>"] = jFileInfo["E40 (Pa2h)"],
                        };
                        jRoot["Exposure"] = jDescExposure;

                        //do exceedances... start
                        var currentFreqW = (int)FreqWeighting;
                        var currentTimeW = (int)TimeWeighting;
                        int currentPeakW = (int)PeakWeighting;
                        var suffix = string.Empty;
                        // The SPL exceedance label combines the current frequency and time
                        // weighting with no suffix. The peak labels below pass -1 for the time
                        // weighting and "pk" as the suffix instead.
                        string currentExceedWeighting = SlmLegacy.MakeLWeightDetectorString(currentFreqW, currentTimeW, suffix);

                        // The exceedance array is read by fixed position: entries 0 and 1 hold the
                        // two SPL thresholds and entries 2 to 4 the three peak thresholds, so it
                        // must hold at least five entries when present.
                        if (ExcdData.excd != null)
                        {
                            jFileInfo["SPL1"] = $"{currentExceedWeighting} > {SPL1:F1} dB";
                            jFileInfo["SPL1Count"] = ExcdData.excd[0].count;
                            jFileInfo["SPL1Duration"] = ExcdData.excd[0].duration;
                            jFileInfo["SPL2"] = $"{currentExceedWeighting} > {SPL2:F1} dB";
                            jFileInfo["SPL2Count"] = ExcdData.excd[1].count;
                            jFileInfo["SPL2Duration"] = ExcdData.excd[1].duration;

                            suffix = "pk";
                            currentExceedWeighting = SlmLegacy.MakeLWeightDetectorString(currentPeakW, -1, suffix);
                            jFileInfo["PEAK1"] = $"{currentExceedWeighting} > {Peak1:F1} dB";
                            jFileInfo["PEAK1Count"] = ExcdData.excd[2].count;
                            jFileInfo["PEAK1Duration"] = ExcdData.excd[2].duration;
                            jFileInfo["PEAK2"] = $"{currentExceedWeighting} > {Peak2:F1} dB";
                            jFileInfo["PEAK2Count"] = ExcdData.excd[3].count;
                            jFileInfo["PEAK2Duration"] = ExcdData.excd[3].duration;
                            jFileInfo["PEAK3"] = $"{currentExceedWeighting} > {Peak3:F1} dB";
                            jFileInfo["PEAK3Count"] = ExcdData.excd[4].count;
                            jFileInfo["PEAK3Duration"] = ExcdData.excd[4].duration;

                            //do Exceedance for Spartan //
                            if (MeterType.IsSpartanLxT())
                            {
                                // LxT meters get a second copy of the same counts and durations in
                                // a root "Exceedance" object. That copy uses HTML detector labels
                                // and span-wrapped thresholds in place of the plain-text labels
                                // written to overallData.
                                var jExceedance = new JObject();
                                jRoot["Exceedance"] = jExceedance;

                                suffix = string.Empty;
                                currentExceedWeighting = SlmLegacy.MakeLWeightDetectorHTML(currentFreqW, currentTimeW, suffix);
                                jExceedance["SPL1"] = $"{currentExceedWeighting}<span> > {SPL1:F1} dB</span>";
                                jExceedance["SPL1Count"] = ExcdData.excd[0].count;
                                jExceedance["SPL1Duration"] = ExcdData.excd[0].duration;
                                jExceedance["SPL2"] = $"{currentExceedWeighting}<span> > {SPL2:F1} dB</span>";
                                jExceedance["SPL2Count"] = ExcdData.excd[1].count;
                                jExceedance["SPL2Duration"] = ExcdData.excd[1].duration;

                                suffix = "pk";
                                currentExceedWeighting = SlmLegacy.MakeLWeightDetectorHTML(currentPeakW, -1, suffix);
                                jExceedance["PEAK1"] = $"{currentExceedWeighting}<span> > {Peak1:F1} dB</span>";
                                jExceedance["PEAK1Count"] = ExcdData.excd[2].count;
                                jExceedance["PEAK1Duration"] = ExcdData.excd[2].duration;
                                jExceedance["PEAK2"] = $"{currentExceedWeighting}<span> > {Peak2:F1} dB</span>";
                                jExceedance["PEAK2Count"] = ExcdData.excd[3].count;
                                jExceedance["PEAK2Duration"] = ExcdData.excd[3].duration;
                                jExceedance["PEAK3"] = $"{currentExceedWeighting}<span> > {Peak3:F1} dB</span>";
                                jExceedance["PEAK3Count"] = ExcdData.excd[4].count;
                                jExceedance["PEAK3Duration"] = ExcdData.excd[4].duration;

                            }
                        }
                        

                        // Statistics are written only when Ln is enabled and Ln data exist. A
                        // linear Ln time weighting is passed as -1 with an "eq" suffix, while any
                        // other weighting is passed as its own value with no suffix.
                        if (IsLnEnabled() && LnData.lnData != null)
                        {
                            currentFreqW = (int)LnFreqWeighting;
                            currentTimeW = LnTimeWeighting == DetectorSelect.Linear ? -1 : (int)LnTimeWeighting;
                            suffix = LnTimeWeighting == DetectorSelect.Linear ? "eq" : string.Empty;
                            currentExceedWeighting = SlmLegacy.MakeLWeightDetectorString(currentFreqW, currentTimeW, suffix);
                            // Without a stored Ln configuration, one is built from the default
                            // bins-per-dB and lower and upper limits. Both the levels and the
                            // percentile list are indexed up to NumLn - 1.
                            var currentLnStat = LnStatConfig ?? new LnStatConfig(SpartanConstants.LnBinsPerdB, SpartanConstants.LnLowerdB, SpartanConstants.LnUpperdB);
                            for (var i = 0; i < SpartanConstants.NumLn; i++)
                            {
                                var label = $"LN{i + 1}";
                                // The plain-text entry formats each level through the Ln
                                // configuration's range handling. The HTML entry for LxT below
                                // formats the raw level with FormatValue directly, so the two can
                                // differ for levels outside that range.
                                var value = currentLnStat.GetFormattedLevelWithinRange(LnData.lnData[i]);

                                jFileInfo[label] = $"{currentExceedWeighting} {LnPercentiles[i]:F1} : {value} dB";
                            }

                            if (MeterType.IsSpartanLxT())
                            {
                                var jStat = new JObject();
                                for (var i = 0; i < SpartanConstants.NumLn; i++)
                                {
                                    var label = $"LN{i + 1}";
                                    jStat[label] = $"{currentExceedWeighting} <sub>{LnPercentiles[i]:F1}</sub> : {FormatValue(LnData.lnData[i])} dB";
                                }
                                jRoot["Statistics"] = jStat;
                            }
                        }

                        // Detector entries 0, 1 and 2 are written under A, C and Z keys
                        // respectively. The exposure code above also indexes this array by the
                        // frequency-weighting value, so that weighting's ordering must match these
                        // positions.
                        var index = 0;
                        var temp = OverallData.detectors[index];
                        // Each weighting reports its peak maximum plus slow, fast and impulse
                        // minimum and maximum, each converted to decibels. Each level is paired
                        // with the time of that extreme, produced by getDateTime.
                        var lApk = $"{FormatValue(temp.peak.max.ToDecibels())} dB";
                        var timeApk = getDateTime(temp.peak.tmax);
                        jFileInfo["LApk"] = lApk;
                        jFileInfo["TApk"] = timeApk;

                        jFileInfo["LASmin"] = $"{FormatValue(temp.slow.min.ToDecibels())} dB";
                        jFileInfo["TASmin"] = getDateTime(temp.slow.tmin);
                        jFileInfo["LASmax"] = $"{FormatValue(temp.slow.max.ToDecibels())} dB";
                        jFileInfo["TASmax"] = getDateTime(temp.slow.tmax);

                        jFileInfo["LAFmin"] = $"{FormatValue(temp.fast.min.ToDecibels())} dB";
                        jFileInfo["TAFmin"] = getDateTime(temp.fast.tmin);
                        jFileInfo["LAFmax"] = $"{FormatValue(temp.fast.max.ToDecibels())} dB";
                        jFileInfo["TAFmax"] = getDateTime(temp.fast.tmax);

                        jFileInfo["LAImin"] = $"{FormatValue(temp.impulse.min.ToDecibels())} dB";
                        jFileInfo["TAImin"] = getDateTime(temp.impulse.tmin);
                        jFileInfo["LAImax"] = $"{FormatValue(temp.impulse.max.ToDecibels())} dB";
                        jFileInfo["TAImax"] = getDateTime(temp.impulse.tmax);

                        index = 1;
                        temp = OverallData.detectors[index];
                        lApk = $"{FormatValue(temp.peak.max.ToDecibels())} dB";
                        timeApk = getDateTime(temp.peak.tmax);
                        jFileInfo["LCpk"] = lApk;
                        jFileInfo["TCpk"] = timeApk;

                        jFileInfo["LCSmin"] = $"{FormatValue(temp.slow.min.ToDecibels())} dB";
                        jFileInfo["TCSmin"] = getDateTime(temp.slow.tmin);
                        jFileInfo["LCSmax"] = $"{FormatValue(temp.slow.max.ToDecibels())} dB";
                        jFileInfo["TCSmax"] = getDateTime(temp.slow.tmax);

                        jFileInfo["LCFmin"] = $"{FormatValue(temp.fast.min.ToDecibels())} dB";
                        jFileInfo["TCFmin"] = getDateTime(temp.fast.tmin);
                        jFileInfo["LCFmax"] = $"{FormatValue(temp.fast.max.ToDecibels())} dB";
                        jFileInfo["TCFmax"] = getDateTime(temp.fast.tmax);

                        jFileInfo["LCImin"] = $"{FormatValue(temp.impulse.min.ToDecibels())} dB";
                        jFileInfo["TCImin"] = getDateTime(temp.impulse.tmin);
                        jFileInfo["LCImax"] = $"{FormatValue(temp.impulse.max.ToDecibels())} dB";
                        jFileInfo["TCImax"] = getDateTime(temp.impulse.tmax);

                        index = 2;
                        temp = OverallData.detectors[index];
                        lApk = $"{FormatValue(temp.peak.max.ToDecibels())} dB";
                        timeApk = getDateTime(temp.peak.tmax);
                        jFileInfo["LZpk"] = lApk;
                        jFileInfo["TZpk"] = timeApk;

                        jFileInfo["LZSmin"] = $"{FormatValue(temp.slow.min.ToDecibels())} dB";
                        jFileInfo["TZSmin"] = getDateTime(temp.slow.tmin);
                        jFileInfo["LZSmax"] = $"{FormatValue(temp.slow.max.ToDecibels())} dB";
                        jFileInfo["TZSmax"] = getDateTime(temp.slow.tmax);

                        jFileInfo["LZFmin"] = $"{FormatValue(temp.fast.min.ToDecibels())} dB";
                        jFileInfo["TZFmin"] = getDateTime(temp.fast.tmin);
                        jFileInfo["LZFmax"] = $"{FormatValue(temp.fast.max.ToDecibels())} dB";
                        jFileInfo["TZFmax"] = getDateTime(temp.fast.tmax);

                        jFileInfo["LZImin"] = $"{FormatValue(temp.impulse.min.ToDecibels())} dB";
                        jFileInfo["TZImin"] = getDateTime(temp.impulse.tmin);
                        jFileInfo["LZImax"] = $"{FormatValue(temp.impulse.max.ToDecibels())} dB";
                        jFileInfo["TZImax"] = getDateTime(temp.impulse.tmax);

                        // The three equivalent levels are written without a unit. LC-A and LAIeq
                        // below carry a " dB" suffix.
                        jFileInfo["LAeq"] = FormatValue(LAeq);
                        jFileInfo["LCeq"] = FormatValue(LCeq);
                        jFileInfo["LZeq"] = FormatValue(LZeq);
                        jFileInfo["LC-A"] = $"{FormatValue(LCminusA)} dB";
                        jFileInfo["LAIeq"] = $"{FormatValue(LAIeq)} dB";


                        // do further differentiation based on meter type (SLT vs 720)
                        if (MeterType.IsSpartanLxT())
                        {
                            // The any-data helper receives the file-info object built so far, so
                            // it sees every key written above but none added after this call.
                            var jAnyData = GetAnyDataAsJson(jFileInfo);
                            jRoot["AnyData"] = jAnyData;

                            //only do these values if community noise is enabled //
                            if (IsCommunityNoiseAvailable())
                            {
                                // Each community-noise level is formatted with one decimal in the
                                // current culture. The section exists only for LxT meters where
                                // community noise is available.
                                var jCommunity = new JObject
                                {
                                    ["LDN"] = $"{GetLdn():F1}",
                                    ["LDNDay"] = $"{GetLdnDay():F1}",
                                    ["LDNNight"] = $"{GetLdnNight():F1}",
                                    ["LDEN"] = $"{GetLden():F1}",
                                    ["LDENDay"] = $"{GetLdenDay():F1}",
                                    ["LDENEvening"] = $"{GetLdenEve():F1}",
                                    ["LDENNight"] = $"{GetLdenNight():F1}"
                                };
                                jRoot["Community"] = jCommunity;
                            }

                            //there will always be "UnderRange data // its just maybe zeros //
                            var jUnderRange = new JObject();
                            // A Weighting //
                            index = 0;
                            // Under-range limits and noise floors are read from positions 0, 1 and
                            // 2 for A, C and Z. The arrays must therefore have at least three
                            // entries on every LxT meter, since this section is written
                            // unconditionally there.
                            jUnderRange["URApeak"] = $"{FormatValue(NFUnderRangeLimitsPeak[index])} dB";
                            jUnderRange["URAlimit"] = $"{FormatValue(NFUnderRangeLimitsRms[index])} dB";
                            jUnderRange["URAnoise"] = $"{FormatValue(NFUnderNoiseFloor[index])} dB";
                            // C Weighting //
                            index = 1;
                            jUnderRange["URCpeak"] = $"{FormatValue(NFUnderRangeLimitsPeak[index])} dB";
                            jUnderRange["URClimit"] = $"{FormatValue(NFUnderRangeLimitsRms[index])} dB";
                            jUnderRange["URCnoise"] = $"{FormatValue(NFUnderNoiseFloor[index])} dB";
                            // Z Weighting //
                            index = 2;
                            jUnderRange["URZpeak"] = $"{FormatValue(NFUnderRangeLimitsPeak[index])} dB";
                            jUnderRange["URZlimit"] = $"{FormatValue(NFUnderRangeLimitsRms[index])} dB";
                            jUnderRange["URZnoise"] = $"{FormatValue(NFUnderNoiseFloor[index])} dB";

                            jRoot["UnderRange"] = jUnderRange;

                        }


                        //Octave and Third Octave Band Data //
                        if (OverallData.detectors != null && ObaData.oba != null && ObaEnabled)
                        {
                            //standalone overall data files might have null //
                            var jObaData = new JObject();
                            // Band data are written only when band results exist and band
                            // measurement is enabled. A file without band results gets no
                            // "obaData" key at all.
                            jRoot["obaData"] = jObaData;

                            // The band array holds the octave bins first, followed by the
                            // third-octave bins. In one-third-octave mode the octave bins are
                            // skipped and only the third-octave count is taken; otherwise the
                            // octave range starting at 0 is used, sized by the meter-type flag.
                            var startIndex = 0;
                            var numBinsToTake = is730 ? SpartanConstants.NumOba : SpartanConstants.Num821OctaveBins;
                            if (MeasSettings.OBAEnable == PropObaSetting_t.PROP_13)
                            {
                                startIndex = SpartanConstants.Num821OctaveBins;
                                numBinsToTake = SpartanConstants.Num821ThirdBins;
                            }

                            // Each band's equivalent level divides its linear energy by run time
                            // before conversion to decibels. Maximum and minimum come from the
                            // band's slow detector, all over the same bin range.
                            jObaData["ObaLZeq"] = new JArray(this.ObaData.oba.Skip(startIndex).Take(numBinsToTake)
                                                                                      .Select(v => (v.linear.level / (float)runTime).ToDecibels(true)));
                            jObaData["ObaLZMax"] =  new JArray(this.ObaData.oba.Skip(startIndex).Take(numBinsToTake)
                                                                                      .Select(v => v.slow.max.ToDecibels(true)));
                            jObaData["ObaLZMin"] =  new JArray(this.ObaData.oba.Skip(startIndex).Take(numBinsToTake)
                                                                                      .Select(v => v.slow.min.ToDecibels(true)));
                        }
                    }

                    // File info is attached to the root only here, after every other section. A
                    // failure anywhere in the block above therefore leaves the returned partial
                    // object without "overallData", even though earlier sections are present.
                    jRoot["overallData"] = jFileInfo;
                }
                catch (Exception error)
                {
                    error.ToFullExceptionString();
                    var partialJson = _overallFileJson;
                    _overallFileJson = null;
                    return partialJson;
                }
            }
            // The cached instance itself is returned, not a copy, so any change a caller makes to
            // it also appears in every later call.
            return _overallFileJson;
        }
    }
}
