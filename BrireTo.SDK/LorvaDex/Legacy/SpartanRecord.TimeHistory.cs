/*
 * Turns a recording's stored time history into JSON rows for charting. It also reports how many
 * time-history channels the record holds, picks the headline metric for the display, keeps chart
 * and user metadata in MetaRec, formats values for display, and derives day-night (Ldn) and
 * day-evening-night (Lden) levels from the DailyNoise totals. GetTimeHistoryRecords builds the
 * header, unit and adjustable caches (_thHeaders, _thUnits, _thEditBandAdjustable) on its first
 * call. It builds them from MetricMetaMapping or, when that is null, through GetTimeHistHeaders
 * over four flag enums. Later calls reuse those caches unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using GalaSoft.MvvmLight.Ioc;
using BrireTo.SDK.LorvaDex.Base;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.MetaData;
using BrireTo.SDK.LorvaDex.Utilities;
using Newtonsoft.Json.Linq;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// SpartanRecord class that inherits from LDRecordBase
    /// </summary>
    public partial class SpartanRecord : LDRecordBase<SpartanMetaRecord>, ISpartanRecord
    {
        /// <summary>
        /// Get the timehistory records
        /// </summary>
        /// <param name="startRecord">Start record</param>
        /// <param name="stopRecord">End record</param>
        /// <param name="fromJavascript">Whether it's from javascript or not</param>
        /// <returns>JSON object with the timehistory records</returns>
        public JObject GetTimeHistoryRecords(int startRecord = 0, int stopRecord = -1, bool fromJavascript = false)
        {
            // A negative startRecord skips everything below, so the caller gets an empty object
            // with no Metrics or Data keys.
            JObject records = new JObject();
            if (startRecord >= 0)
            {
                // -1 means "to the end"; any larger stop is clamped to the row count just after.
                if (stopRecord == -1)
                {
                    stopRecord = TimeHistory.Count;
                }

                if (stopRecord > TimeHistory.Count)
                {
                    stopRecord = TimeHistory.Count;
                }

                // The caches are built once per instance, so the headers stay fixed for later
                // calls even if the mapping or flags change afterwards.
                if (_thHeaders == null)
                {
                    _thHeaders = new JArray();
                    _thEditBandAdjustable = new JObject();
                    _thUnits = new JObject();
                    _thHeaders.Add("timestamp");
                    _thHeaders.Add("flags");

                    // Columns come out in Column order so they line up with the data loop below,
                    // which uses the same order. A repeated header makes JObject.Add throw,
                    // because the keys of units and adjustable must be unique.
                    if (MetricMetaMapping != null)
                    {
                        foreach (X21MetricMeta item in MetricMetaMapping.OrderBy(m => m.Column))
                        {
                            if (item.IsMetric && item.IsLinear)
                            {
                                string header = item.Header;
                                _thHeaders.Add(header);
                                _thUnits.Add(header, item.Units);
                                _thEditBandAdjustable.Add(header, item.Adjustable);
                            }
                        }
                    }
                    else
                    {
                        // Each call checks its own enum type against the matching flag word,
                        // adding headers in enum-field order after "timestamp" and "flags".
                        GetTimeHistHeaders(TimeHistoryMetricFlags);
                        GetTimeHistHeaders(TimeHistoryMetricFlags_B2);
                        GetTimeHistHeaders(TimeHistoryMetricFlags_B3);
                        GetTimeHistHeaders(TimeHistoryMetricFlags_B4);
                    }
                }

                // Headers, units and adjustable flags are attached even when no rows follow.
                records["Metrics"] = _thHeaders;
                records["Units"] = _thUnits;
                records["Adjustable"] = _thEditBandAdjustable;
                JArray dataArray = new JArray();
                int skip = TimeHistory.Count;
                // When startRecord is at or past the row count, Data is still set, but as an empty
                // array.
                if (TimeHistory.Count > 0 && startRecord < TimeHistory.Count)
                {
                    // Get skip value
                    if (skip > SkipThreshold)
                    {
                        // Large histories are thinned to about SkipThreshold rows: with 25000 rows
                        // and a threshold of 10000, skip = ceil(2.5) = 3.
                        skip = (int)Math.Ceiling((double)skip / SkipThreshold);
                        // Rounds the start up to a multiple of skip so every call samples the same
                        // stride positions: start 7 with skip 3 gives (7 + 2) / 3 * 3 = 9.
                        startRecord = (startRecord + skip - 1) / skip * skip;
                    }
                    else
                    {
                        skip = 1;
                    }

                    // A record without a metric mapping gives only each row's timestamp and flags.
                    List<X21MetricMeta> linearMetrics = MetricMetaMapping?.Where(m => m.IsMetric && m.IsLinear).OrderBy(m => m.Column).ToList() ?? new List<X21MetricMeta>();

                    // Starts at zero, so a first row whose TimestampMs is zero or negative is
                    // emitted as 1.
                    long lastTimestamp = 0;

                    // Only every skip-th row from startRecord up to, but not including, stopRecord
                    // is emitted.
                    for (int item = startRecord; item < stopRecord; item += skip)
                    {
                        //Add all the timehistory rows
                        var row = TimeHistory[item];
                        JArray rowArray = new JArray();

                        long timestampMs = (long)row.TimestampMs;
                        // Timestamps are forced to rise strictly: raw 1000, 1000, 999 come out as
                        // 1000, 1001, 1002.
                        if (lastTimestamp >= timestampMs)
                        {
                            timestampMs = lastTimestamp + 1;
                        }

                        // Each row is [timestamp, flags, metric values...], matching the order of
                        // the Metrics header array.
                        rowArray.Add(timestampMs);
                        lastTimestamp = timestampMs;
                        rowArray.Add(row.Flags);

                        // Metric values are appended only when the row holds more than this count,
                        // 2 with TMS enabled and 1 without. Rows at or below it carry just
                        // timestamp and flags.
                        int expectedItems = TmsEnabled ? 2 : 1;
                        if (row.X21MetricsList.Count > expectedItems)
                        {
                            // A mapping whose MetricListIndex is past the end of the row's list
                            // adds nothing, so such a row comes out shorter than the header array.
                            foreach (X21MetricMeta metricMeta in linearMetrics)
                            {
                                if (metricMeta.IsMetric && row.X21MetricsList.Count > (metricMeta.MetricListIndex))
                                {
                                    rowArray.Add(row.X21MetricsList[(int)metricMeta.MetricListIndex]);
                                }
                                else if (!metricMeta.IsMetric && row.X21SpecialList.Count > metricMeta.MetricListIndex)
                                {
                                    rowArray.Add(row.X21SpecialList[(int)metricMeta.MetricListIndex]);
                                }
                            }
                        }

                        dataArray.Add(rowArray);
                    }
                }
                records["Data"] = dataArray;
            }
            return records;
        }

        private void GetTimeHistHeaders<T>(T flags) where T : struct, Enum
        {
            Type timeHistType = typeof(T);
            // The enum type's own IncludeInLinearGraph attribute is the default for fields that
            // have none; with neither, a field is left out.
            bool? includeFlag = timeHistType.GetCustomAttribute<IncludeInLinearGraph>()?.Include;

            FieldInfo[] fields = timeHistType.GetFields();
            foreach (FieldInfo field in fields)
            {
                // A field-level attribute overrides the type-level default in either direction.
                IncludeInLinearGraph linear = field.GetCustomAttribute<IncludeInLinearGraph>();

                //Only concerned with proper metric values and if they have the attribute for inclusion
                if (!field.IsSpecialName && (linear?.Include ?? includeFlag ?? false))
                {
                    string headerTH = field.GetLocalizedDisplayString(true, DisplayStringType.DisplayString);
                    T currentMetricType;
                    //Is a headerString exists and is a time history metric and the inFlags have the xFlag set - consider it
                    if (!string.IsNullOrEmpty(headerTH) && Enum.TryParse(field.Name, out currentMetricType) &&	flags.HasFlag(currentMetricType))
                    {
                        _thHeaders.Add(headerTH);
                        // The boxing cast through object is needed because the generic T cannot be
                        // converted to Enum directly.
                        _thEditBandAdjustable.Add(headerTH, ((Enum)(object)currentMetricType).GetIsIsEditBandAdjustable());
                        string units = field.GetLocalizedUnits();
                        // Units are stored only when non-empty, so _thUnits may lack keys that
                        // _thHeaders has.
                        if (!string.IsNullOrEmpty(units))
                        {
                            _thUnits.Add(headerTH, units);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gets the number of timehistory items available in this record
        /// </summary>
        public int NumThItems
        {
            get
            {
                int numItems = 0;

                // With a mapping, every entry is counted, including ones that
                // GetTimeHistoryRecords leaves out because they are not linear metrics.
                if (MetricMetaMapping != null)
                {
                    numItems = MetricMetaMapping.Count;
                }
                else if (MeasSettings.TimeHistFlags1 != 0)
                {
                    // TimeHistFlags1 alone decides this branch; then the set bits of all four
                    // 32-bit flag words are added up. For example, 0b1011 in word 1 counts 3.
                    for (int i = 0; i < 32; i++)
                    {
                        if (((int)MeasSettings.TimeHistFlags1 & (1 << i)) > 0)
                        {
                            numItems++;
                        }
                    }

                    for (int i = 0; i < 32; i++)
                    {
                        if (((int)MeasSettings.TimeHistFlags2 & (1 << i)) > 0)
                        {
                            numItems++;
                        }
                    }

                    for (int i = 0; i < 32; i++)
                    {
                        if (((int)MeasSettings.TimeHistFlags3 & (1 << i)) > 0)
                        {
                            numItems++;
                        }
                    }

                    for (int i = 0; i < 32; i++)
                    {
                        if (((int)MeasSettings.TimeHistFlags4 & (1 << i)) > 0)
                        {
                            numItems++;
                        }
                    }
                }
                else
                {
                    // When TimeHistFlags1 is zero, only the low 16 bits of TimeHistoryFlags are
                    // counted.
                    for (int i = 0; i < 16; i++)
                    {
                        if (((long)MeasSettings.TimeHistoryFlags & (1 << i)) > 0)
                        {
                            numItems++;
                        }
                    }
                }

                return numItems;
            }
        }

        /// <summary>
        /// Gets the file size of this SpartanRecord
        /// </summary>
        public override long FileSize
        {
            get
            {
                // Returns 0 when FilePath names no existing file.
                if (File.Exists(FilePath))
                {
                    return (uint)new FileInfo(FilePath).Length;
                }

                return 0;
            }
        }

        /// <summary>
        /// Gets the metric type based on this models type
        /// </summary>
        /// <returns>String value for the metric</returns>
        public override string GetMetricType()
        {
            string type = string.Empty;
            if (!string.IsNullOrEmpty(Model))
            {
                string model = Model;
                // "21" is tested before "730", so a model string containing both takes the dB
                // path. Any other model returns an empty string.
                if (model.Contains("21"))
                {
                    // For example, "dB (LAeq)" when no metric preference is stored.
                    type = $"dB ({GetDesiredMetricSetting()})";
                }
                else if (model.Contains("730"))
                {
                    // Reads MeasSettings.Dos1Mode here, while GetMetricValue picks dose or Leq
                    // from DoseCriteria[0].Mode.
                    if (MeasSettings.Dos1Mode == DoseMode_t.Dose)
                    {
                        type = "Dose";
                    }
                    else
                    {
                        type = "LAeq";
                    }
                }
            }

            return type;
        }

        /// <summary>
        /// Gets the value for the metric type in this record
        /// </summary>
        /// <returns>Metric value</returns>
        public override float GetMetricValue()
        {
            float value = 0.0f;
            if (!string.IsNullOrEmpty(Model))
            {
                string model = Model;
                if (model.Contains("21"))
                {
                    string desiredMetric = GetDesiredMetricSetting();
                    // MetricLookup entry 0 maps a metric name to a function of this record. An
                    // unknown name, or no entry 0, falls back to LAeq.
                    if (MetricLookup.TryGetValue(0, out var internalLookupDictionary) && internalLookupDictionary.TryGetValue(desiredMetric, out var current))
                    {
                        value = current(this);
                    }
                    else
                    {
                        value = LAeq;
                    }
                }
                else if (model.Contains("730"))
                {
                    // DoseCriteria must hold at least one entry, or indexing throws.
                    value = DoseCriteria[0].Mode == 0 ? GetDose() : GetDoseLeq();
                }
            }
            return value;
        }

        /// <summary>
        /// Gets the desired metric setting from the user
        /// </summary>
        /// <returns>String representation of the desired metric setting from the user</returns>
        public override string GetDesiredMetricSetting()
        {
            var metricName = "LAeq";
            
            // Without a registered IPersistenceManager, or without the stored "Options/Metrics"
            // value under "X21", the result is "LAeq".
            if (SimpleIoc.Default.TryGetInstance<IPersistenceManager>(out var persist))
            {
                metricName = persist.TryGet<string>("Options/Metrics", "X21", out string metricString) ? metricString : "LAeq";
            }
            
            return metricName;
        }

        /// <summary>
        /// Gets the timehistory timestamp object for the given row of values in the record
        /// </summary>
        /// <param name="entryNum">Row to extract timestamp object from</param>
        /// <returns>Timestamp object</returns>
        public override long GetTimeHistoryTimestamp(int entryNum)
        {
            // Returns the row's Timestamp field, not the TimestampMs value that
            // GetTimeHistoryRecords emits. An out-of-range entryNum throws.
            return TimeHistory[entryNum].Timestamp;
        }


        /// <summary>
        /// Get the user fields for this record
        /// </summary>
        /// <returns>User fields</returns>
        public JObject GetUserFields()
        {
            // Null fields are sent as empty strings, so the caller always gets four string
            // properties.
            JObject userFields = new JObject
            {
                ["User"] = User ?? "",
                ["JobDescription"] = JobDescription ?? "",
                ["Location"] = Location ?? "",
                ["Notes"] = GenInfoNote ?? ""
            };
            return userFields;
        }

        /// <summary>
        /// Updates the chart info for this record
        /// </summary>
        /// <param name="chartInfo">Chart info to store</param>
        public override void UpdateChartInfo(JObject chartInfo)
        {
            // Only the first chart slot is used: it is created when the list is empty and
            // overwritten otherwise.
            MetaRec.IsModified = true;
            if (MetaRec.ChartBlock.Charts.Count == 0)
            {
                MetaRec.ChartBlock.Charts.Add(new ChartInfo(chartInfo));
            }
            else
            {
                MetaRec.ChartBlock.Charts[0].ChartData = chartInfo;
            }

            // Outside Windows the metadata is written at once and the modified flag cleared. On
            // Windows IsModified stays set, so a write can follow later.
            if (!OSHelpers.IsWindows())
            {
                if (MetaRec != null)
                {
                    MetaRec.WriteToFile();
                    MetaRec.IsModified = false;
                }
            }
        }

        /// <summary>
        /// Gets chart info for this record
        /// </summary>
        /// <returns>Chart info for this record as a JSON object</returns>
        public override JObject GetChartInfo()
        {
            JObject chartInfo = new JObject();
            if (MetaRec.ChartBlock.Charts.Count != 0)
            {
                // When no chart is stored, a new empty object is returned instead.
                chartInfo = MetaRec.ChartBlock.Charts[0].ChartData;
            }

            return chartInfo;
        }
        
        /// <summary>
        /// Updates user fields and writes back to the file
        /// </summary>
        /// <param name="newUser">New user</param>
        /// <param name="newJobDesc">New job description</param>
        /// <param name="newLoc">New location</param>
        /// <param name="newNotes">New notes</param>
        public void UpdateUserFields(string newUser, string newJobDesc, string newLoc, string newNotes)
        {
            // |= keeps any modification already pending; the flag is raised only when at least one
            // field actually changes.
            MetaRec.IsModified |= (User != newUser) || (JobDescription != newJobDesc) || (Location != newLoc) || (GenInfoNote != newNotes);
            User = newUser;
            JobDescription = newJobDesc;
            Location = newLoc;
            GenInfoNote = newNotes;

            // Outside Windows the new values are written straight to the metadata file.
            if (!OSHelpers.IsWindows())
            {
                MetaRec?.WriteToFile();
            }
        }

        /// <summary>
        /// Formats a value as written on the display
        /// </summary>
        /// <param name="value">Value to format</param>
        /// <param name="precision">Precision for the number</param>
        /// <param name="limit">Limit until using overflow rules</param>
        /// <param name="culture">Culture to write the number in; the current culture when null</param>
        /// <returns>Nicely formatted string</returns>
        public virtual string FormatValue(double value, int precision = 1, int limit = 999, IFormatProvider culture = null)
        {
            string floatString = $"F{precision}";
            // A limit of 0 or less turns off the overflow marker. With limit 999, 1200 gives
            // ">999".
            if (limit > 0 && value > limit)
            {
                return $">{limit}";
            }
            else if (!(value < -99.0))
            {
                // Values from -99 up to the limit use fixed-point notation: 42.345 with precision
                // 1 gives "42.3" in en-US. NaN fails the < -99 test too, so it lands here.
                return value.ToString(floatString, culture);
            }
            else
            {
                // Anything below -99 shows as "---".
                return "---";
            }
        }

        /// <summary>
        /// Formats a value as displayed on the screen to the locale specified
        /// </summary>
        /// <param name="value">Value to format</param>
        /// <param name="precision">Precision for the number</param>
        /// <param name="limit">Limit until using overflow rules</param>
        /// <param name="locale">Name of the culture to format with</param>
        /// <returns>Formatted string</returns>
        public virtual string FormatValueLocalized(double value, int precision = 1, int limit = 999, string locale = "en-US")
        {
            // GetCultureInfo throws CultureNotFoundException for a name it does not know.
            System.Globalization.CultureInfo culture = System.Globalization.CultureInfo.GetCultureInfo(locale);

            return FormatValueLocalized(value,
                culture,
                precision,
                limit);
        }

        public virtual string FormatValueLocalized(double value, System.Globalization.CultureInfo culture, int precision = 1, int limit = 999)
        {
            string returnVal = FormatValue(value, precision, limit, culture);
            // The interpolation holds a single string, so formatting it with the culture returns
            // the text FormatValue produced.
            FormattableString formattableValue = $"{returnVal}";

            return formattableValue.ToString(culture);
        }

        /// <summary>
		/// Get Ldn
		/// </summary>
		/// <returns> Ldn </returns>
		public float GetLdn()
        {
            float Ldn = GalneRo.InvalidVal;
            float DayLin;
            float DayN;
            float TotalLin = 0,
                TotalN = 0,
                fPenalty2 = 0;
            int iSecOfDay;

            // Turns the night penalty in dB into a linear energy factor: a penalty of 10 gives
            // 10^1 = 10.
            fPenalty2 = (float)Math.Pow(10, (MeasSettings.NightPenalty / 10));

            // This value weights the night term below, and the day term gets the rest of the day.
            // With 86400 seconds per day and NightTime - DayTime = 54000, it is 32400 and the day
            // share is 54000. A negative result wraps by one day.
            iSecOfDay = GalneRo.SecondsPerDay - (MeasSettings.NightTime - MeasSettings.DayTime);

            if (iSecOfDay < 0)
            {
                iSecOfDay += GalneRo.SecondsPerDay;
            }

            // Each period adds its mean (accumulated value over its count) times its length, so a
            // period with a zero count adds neither energy nor length.
            if (DailyNoise.T_Ldn_Day != 0)
            {
                TotalLin = GalneRo.SecondsPerDay - iSecOfDay;
                DayN = DailyNoise.Ldn_Day / DailyNoise.T_Ldn_Day *TotalLin;
                TotalN = DayN;
            }

            if (DailyNoise.T_Ldn_Night != 0)
            {
                TotalLin += iSecOfDay;
                TotalN += fPenalty2 * DailyNoise.Ldn_Night / DailyNoise.T_Ldn_Night * iSecOfDay;
            }

            // Divides the weighted energy by the total length, scaled by _invertSampleRate. With
            // both periods empty this is 0/0 (NaN), which fails the > 0 test, so InvalidVal is
            // returned.
            DayLin = TotalN *_invertSampleRate / TotalLin;
            if (DayLin > 0)
            {
                Ldn = SlmConvert.ToDecibels(DayLin, true);
            }

            return Ldn;
        }

        /// <summary>
        /// Gets Ldn Day
        /// </summary>
        /// <returns> Ldn Day </returns>
        public float GetLdnDay()
        {
            float Ldn = GalneRo.InvalidVal;

            if (DailyNoise.T_Ldn_Day > 0)
            {
                // The period mean alone, scaled and converted to dB. With no samples it stays at
                // InvalidVal.
                Ldn = SlmConvert.ToDecibels(DailyNoise.Ldn_Day *_invertSampleRate / DailyNoise.T_Ldn_Day, true);
            }

            return Ldn;
        }

        /// <summary>
        /// Gets Ldn Night
        /// </summary>
        /// <returns> Ldn Night </returns>
        public float GetLdnNight()
        {
            float Ldn = GalneRo.InvalidVal;

            if (DailyNoise.T_Ldn_Night > 0)
            {
                Ldn = SlmConvert.ToDecibels(DailyNoise.Ldn_Night *_invertSampleRate / DailyNoise.T_Ldn_Night, true);
            }

            return Ldn;
        }

        /// <summary>
        /// Get Lden
        /// </summary>
        /// <returns> Lden </returns>
        public float GetLden()
        {
            float Lden = GalneRo.InvalidVal;
            float DayLin, DayN;
            float TotalLin = 0,
                TotalN = 0,
                fPenalty2 = 0,
                Peneight3 = 0;
            int iSecOfDay,
                iSecEve;

            // Same penalty conversion as GetLdn, now with a separate evening factor.
            fPenalty2 = (float)Math.Pow(10, (MeasSettings.NightPenalty / 10));
            Peneight3 = (float)Math.Pow(10, (MeasSettings.EveningPenalty / 10));

            iSecOfDay = 86400 - (MeasSettings.NightTime - MeasSettings.DayTime);
            // The evening length runs from EveningTime to NightTime, wrapped by one day when
            // negative.
            iSecEve = MeasSettings.NightTime - MeasSettings.EveningTime;

            if (iSecOfDay < 0)
            {
                iSecOfDay += GalneRo.SecondsPerDay;
            }

            if (iSecEve < 0)
            {
                iSecEve += GalneRo.SecondsPerDay;
            }

            // When night plus evening would exceed a day, the evening is dropped and its time goes
            // back to the day term.
            if ((iSecOfDay + iSecEve) > GalneRo.SecondsPerDay)
            {
                iSecEve = 0;
            }

            if (DailyNoise.T_Lden_Day != 0)
            {
                // The day weight is what remains after night and evening: 86400 - (32400 + 14400)
                // = 39600 for a 4-hour evening.
                TotalLin = GalneRo.SecondsPerDay - (iSecOfDay + iSecEve);
                DayN = DailyNoise.Lden_Day / DailyNoise.T_Lden_Day * TotalLin;
                TotalN = DayN;
            }

            if (DailyNoise.T_Lden_Eve != 0)
            {
                TotalLin += iSecEve;
                TotalN += Peneight3 * DailyNoise.Lden_Eve / DailyNoise.T_Lden_Eve * iSecEve;
            }

            if (DailyNoise.T_Lden_Night != 0)
            {
                TotalLin += iSecOfDay;
                TotalN += fPenalty2 * DailyNoise.Lden_Night / DailyNoise.T_Lden_Night * iSecOfDay;
            }

            // Same weighted average and NaN/invalid handling as GetLdn, now over three periods.
            DayLin = TotalN *_invertSampleRate / TotalLin;
            if (DayLin > 0)
            {
                Lden = SlmConvert.ToDecibels(DayLin, true);
            }

            return Lden;
        }

        /// <summary>
        /// Gets Lden Day
        /// </summary>
        /// <returns> Lden Day </returns>
        public float GetLdenDay()
        {
            float Lden = GalneRo.InvalidVal;

            if (DailyNoise.T_Lden_Day > 0)
            {
                Lden = SlmConvert.ToDecibels(DailyNoise.Lden_Day *_invertSampleRate / DailyNoise.T_Lden_Day, true);
            }

            return Lden;
        }

        /// <summary>
        /// Gets Lden Evening
        /// </summary>
        /// <returns> Lden Evening </returns>
        public float GetLdenEve()
        {
            float Lden = GalneRo.InvalidVal;

            if (DailyNoise.T_Lden_Eve > 0)
            {
                Lden = SlmConvert.ToDecibels(DailyNoise.Lden_Eve *_invertSampleRate / DailyNoise.T_Lden_Eve, true);
            }

            return Lden;
        }

        /// <summary>
        /// Gets Lden Night
        /// </summary>
        /// <returns> Lden Night</returns>
        public float GetLdenNight()
        {
            float Lden = GalneRo.InvalidVal;

            if (DailyNoise.T_Lden_Night > 0)
            {
                Lden = SlmConvert.ToDecibels(DailyNoise.Lden_Night *_invertSampleRate / DailyNoise.T_Lden_Night, true);
            }

            return Lden;
        }

        /// <summary>
        /// Sets the LnPercentiles values
        /// </summary>
        public void SetLnPercentiles()
        {
            // Allocated only once. Later calls overwrite the slots, and SpartanConstants.NumLn
            // must be at least 6 for the writes below.
            if (LnPercentiles == null)
            {
                LnPercentiles = new float[SpartanConstants.NumLn];
            }

            // Each percentile is rounded to one decimal: 10.04 becomes 10.0 and 89.96 becomes
            // 90.0.
            LnPercentiles[0] = (float)Math.Round(MeasSettings.LNPerc1, 1);
            LnPercentiles[1] = (float)Math.Round(MeasSettings.LNPerc2, 1);
            LnPercentiles[2] = (float)Math.Round(MeasSettings.LNPerc3, 1);
            LnPercentiles[3] = (float)Math.Round(MeasSettings.LNPerc4, 1);
            LnPercentiles[4] = (float)Math.Round(MeasSettings.LNPerc5, 1);
            LnPercentiles[5] = (float)Math.Round(MeasSettings.LNPerc6, 1);
        }
    }
}
