/*
 * Builds a measurement-history table as JSON, and serializes the record's measurement, system and
 * report settings into a JObject filtered by meter type. The history method fills _measHistJson
 * with "Headers", "CellFormat" and "Data" arrays. The header and cell-format lists are built once
 * into _intervalHeaders and _cellFormat and then reused. Each data row must append its values in
 * exactly the order the header loops add columns, so the two halves of GetMeasHistRecordsAsJson
 * have to change together. The settings methods build a serializer, apply it to three settings
 * objects, and then patch room-acoustics flags for LxT meters.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BrireTo.SDK.LDStrings.Properties;
using BrireTo.SDK.LorvaDex.Base;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.MetaData;
using BrireTo.SDK.LorvaDex.Utilities;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    public partial class SpartanRecord : LDRecordBase<SpartanMetaRecord>, ISpartanRecord
    {
        /// <summary>
        /// Returns the cached object unless it is null or replaceExisting is true; a rebuild first
        /// replaces the cache with an empty JObject, so when no history is available the caller
        /// gets an empty object rather than older data.
        /// </summary>
        public Task<JObject> GetMeasHistRecordsAsJson(int first = 0, int last = -1, bool replaceExisting = true)
        {
            if (_measHistJson == null || replaceExisting)
            {
                _measHistJson = new JObject();

                if (IsMeasHistAvailable())
                {
                    #region Build headers and cell format
                    // Build the headers and cell formatting just once.
                    if (_intervalHeaders == null)
                    {
                        // Six fixed leading columns; _cellFormat stays index-aligned with
                        // _intervalHeaders, one format entry per header, so every Add to one list
                        // is paired with an Add to the other.
                        _intervalHeaders = new JArray
                        {
                            Resources.GIDS_recordNum, Resources.GIDS_date, Resources.GIDS_time,
                            Resources.GIDS_runDuration, Resources.GIDS_runTime, Resources.GIDS_pause
                        };
                        _cellFormat = new JArray
                        {
                            string.Empty, string.Empty, "h:mm:ss",
                            string.Empty, string.Empty, string.Empty
                        };

                        #region LAeq, SEL, LAmax, LAmin, Pk
                        // Each weighting adds 12 columns: eq and E with detector -1, then min, min
                        // time, max and max time for detectors 1 and 2, then peak and peak time.
                        int iWt = 0;
                        int iDet = -1;
                        string dBFormat = @"L<sub>{0}{1}</sub>";  //  A{eq|max|min|pk|E}
                        string sCurrentHeader;

                        for (iWt = 0; iWt < SpartanConstants.NumWeightings; iWt++)
                        {
                            iDet = -1;
                            sCurrentHeader = @"eq";
                            string sFullHeader = SlmLegacy.MakeLWeightDetectorString(iWt, iDet, sCurrentHeader, dBFormat);
                            _intervalHeaders.Add(sFullHeader);
                            _cellFormat.Add(string.Empty);

                            sCurrentHeader = "E";
                            sFullHeader = SlmLegacy.MakeLWeightDetectorString(iWt, iDet, sCurrentHeader, dBFormat);
                            _intervalHeaders.Add(sFullHeader);
                            _cellFormat.Add(string.Empty);

                            for (iDet = 1; iDet < 3; iDet++)
                            {
                                sCurrentHeader = "min";
                                sFullHeader = SlmLegacy.MakeLWeightDetectorString(iWt, iDet, sCurrentHeader, dBFormat);
                                _intervalHeaders.Add(sFullHeader);
                                _cellFormat.Add(string.Empty);
                                // A time column reuses the level header with the localized time
                                // word appended, and gets the "h:mm:ss" cell format.
                                sFullHeader += " " + Resources.GIDS_time;
                                _intervalHeaders.Add(sFullHeader);
                                _cellFormat.Add("h:mm:ss");

                                sCurrentHeader = "max";
                                sFullHeader = SlmLegacy.MakeLWeightDetectorString(iWt, iDet, sCurrentHeader, dBFormat);
                                _intervalHeaders.Add(sFullHeader);
                                _cellFormat.Add(string.Empty);
                                sFullHeader += " " + Resources.GIDS_time;
                                _intervalHeaders.Add(sFullHeader);
                                _cellFormat.Add("h:mm:ss");
                            }

                            sCurrentHeader = "pk (max)";
                            // The inner loop has exited with iDet equal to 3, so the peak header
                            // is built with detector index 3.
                            sFullHeader = SlmLegacy.MakeLWeightDetectorString(iWt, iDet, sCurrentHeader, dBFormat);
                            _intervalHeaders.Add(sFullHeader);
                            _cellFormat.Add(string.Empty);
                            sFullHeader += " " + Resources.GIDS_time;
                            _intervalHeaders.Add(sFullHeader);
                            _cellFormat.Add("h:mm:ss");
                        }

                        #endregion

                        #region Ln
                        if (IsMeasHistLnAvailable())
                        {
                            iWt = (int)MeasSettings.LNFrequencyWeighting;
                            // A linear Ln time weighting maps to detector -1 with an "eq" suffix;
                            // any other weighting passes its enum value as the detector with no
                            // suffix.
                            iDet = DetectorSelect_t.DETECTOR_LINEAR != MeasSettings.LNTimeWeighting ? (int)MeasSettings.LNTimeWeighting : -1;
                            sCurrentHeader = DetectorSelect_t.DETECTOR_LINEAR != MeasSettings.LNTimeWeighting ? string.Empty : "eq";
                            string sWeightingTime = SlmLegacy.MakeLWeightDetectorHTML(iWt, iDet, sCurrentHeader);
                            for (int i = 0; i < SpartanConstants.NumLn; i++)
                            {
                                // Each percentile is printed with one decimal, so a percentile of
                                // 90 gives a subscript of "90.0".
                                _intervalHeaders.Add($"{sWeightingTime} <sub>{LnPercentiles[i]:F1}</sub>");
                                _cellFormat.Add(string.Empty);
                            }
                        }

                        #endregion

                        _intervalHeaders.Add(Resources.GIDS_numOverloads);
                        _cellFormat.Add(string.Empty);
                        _intervalHeaders.Add(Resources.GIDS_overloadDuration);
                        _cellFormat.Add(string.Empty);
                    }

                    _measHistJson["Headers"] = _intervalHeaders;
                    _measHistJson["CellFormat"] = _cellFormat;
                    #endregion

                    // The first index is clamped to the range 0 to Count-1, and last is exclusive.
                    // With Count 10, first 12 and last -1, the row range is 9..10, one row. With
                    // first 5 and last 5, last becomes 6. With first 5 and last 3, last falls back
                    // to 10.
                    first = first < 0 ? 0 : first < Intervals.Count ? first : Intervals.Count - 1;
                    last  = last  < 0 ? Intervals.Count : last > first && last <= Intervals.Count ? last : last == first && first < Intervals.Count ? first + 1 : Intervals.Count;
                    JArray intervalArray = new JArray();
                    for (int i = first; i < last; i++)
                    {
                        SpartanInterval interval = Intervals[i];

                        // Start date and time are computed from seconds since GalneRo.Epoch.
                        // The row number is 1-based.
                        JArray temp1 = new JArray { $"{i + 1}", $"{GalneRo.Epoch.AddSeconds(interval.StartTime):yyyy-MM-dd}", $" {GalneRo.Epoch.AddSeconds(interval.StartTime):HHH:mm:ss}" };
                        // Run duration is run time plus pause time, shown as hours, minutes,
                        // seconds and tenths; for example, 3725.4 seconds prints as 01:02:05.4.
                        temp1.Add($" {TimeSpan.FromSeconds(interval.RunTime + interval.PauseTime):hh\\:mm\\:ss\\.f}");
                        temp1.Add($" {TimeSpan.FromSeconds(interval.RunTime):hh\\:mm\\:ss\\.f}");
                        temp1.Add($" {TimeSpan.FromSeconds(interval.PauseTime):hh\\:mm\\:ss\\.f}");

                        // slmClone refers to the same JArray as temp1, so the appends below extend
                        // the row that already holds the six leading cells.
                        JArray slmClone = temp1;

                        // This follows the header loop's order per weighting. Min, max and peak
                        // times are seconds from GalneRo.Epoch, printed as time of day.
                        for (int j = 0; j < SpartanConstants.NumWeightings; j++)
                        {
                            slmClone.Add($"{interval.Lweq[j]:F1}");
                            slmClone.Add($"{interval.SEL[j]:F1}");
                            for (int k = 1; k < 3; k++)
                            {
                                slmClone.Add($"{interval.Min[j, k]:F1}");
                                slmClone.Add($"{GalneRo.Epoch.AddSeconds(interval.MinTime[j, k]):HH\\:mm\\:ss}");
                                slmClone.Add($"{interval.Max[j, k]:F1}");
                                slmClone.Add($"{GalneRo.Epoch.AddSeconds(interval.MaxTime[j, k]):HH\\:mm\\:ss}");
                            }
                            slmClone.Add($"{interval.Peak[j]:F1}");
                            slmClone.Add($"{GalneRo.Epoch.AddSeconds(interval.PeakTime[j]):HH\\:mm\\:ss}");
                        }

                        // The Ln cells line up with the cached headers only while this check
                        // returns the same answer it gave when the headers were built.
                        if (IsMeasHistLnAvailable())
                        {
                            for (int j = 0; j < SpartanConstants.NumLn; j++)
                            {
                                // Ln values use two decimals, while their headers show the
                                // percentile with one.
                                slmClone.Add($"{interval.LnValues[j]:F2}");
                            }
                        }

                        // The overload count is added as a raw value, unlike the other cells,
                        // which are formatted strings.
                        slmClone.Add(interval.Overloads.slm.count);
                        slmClone.Add($"{TimeSpan.FromSeconds(interval.Overloads.slm.duration):hh\\:mm\\:ss\\.f}");
                        intervalArray.Add(slmClone);
                    }

                    _measHistJson["Data"] = intervalArray;
                }
            }

            // All work above is synchronous, so the result is wrapped in an already completed
            // task.
            return Task.FromResult(_measHistJson);
        }

        /// <summary>
        /// Fills a new JObject with "MeasProps", "SysProps" and "RptProps" entries.
        /// </summary>
        public JObject GetSettingsFromRecord()
        {
            JObject settings = new JObject();
            GetSettingsFromRecord(settings);
            return settings;
        }

        /// <summary>
        /// The predicate accepts a meter type t only when both its IsSpartanLxT and Is730 results
        /// equal those of this record's MeterType.
        /// </summary>
        private void GetSettingsFromRecord(JObject settings)
        {
            // Create a Json Serializer that will serialize a value only if the meterType that will
            // receive it will support it.
            JsonSerializer supportedSerializer = new JsonSerializer
            {
                ContractResolver =
                    new CustomContractResolver<SupportedAttribute, MeterType>(
                        t => t.IsSpartanLxT() == MeterType.IsSpartanLxT() &&
                             t.Is730() == MeterType.Is730()
                        , true)
            };

            supportedSerializer.Converters.Add(new FloatJsonConverter());

            settings["MeasProps"] = JObject.FromObject(MeasSettings, supportedSerializer);
            // For LxT meters, four tags are written into the already serialized MeasProps,
            // overwriting any same-named keys.
            if (MeterType.IsSpartanLxT())
            {
                // Bits 0 to 3 of RoomAcousticsEnableFlags become four 0/1 tags; for example, flags
                // 5 (binary 0101) give ENABLE 1, NC 0, RC 1 and NR 0.
                settings["MeasProps"]["TAG_ROOMS_ENABLE"] = (MeasSettings.RoomAcousticsEnableFlags & 1u) == 1u ? 1 : 0;
                settings["MeasProps"]["TAG_ROOMS_NC_ENABLE"] = (MeasSettings.RoomAcousticsEnableFlags & 2u) == 2u ? 1 : 0;
                settings["MeasProps"]["TAG_ROOMS_RC_ENABLE"] = (MeasSettings.RoomAcousticsEnableFlags & 4u) == 4u ? 1 : 0;
                settings["MeasProps"]["TAG_ROOMS_NR_ENABLE"] = (MeasSettings.RoomAcousticsEnableFlags & 8u) == 8u ? 1 : 0;
            }

            // System and report settings go through the same filtering serializer as the
            // measurement settings.
            settings["SysProps"] = JObject.FromObject(SysSettings, supportedSerializer);
            settings["RptProps"] = JObject.FromObject(CustomReportSettings, supportedSerializer);
        }
    }
}
