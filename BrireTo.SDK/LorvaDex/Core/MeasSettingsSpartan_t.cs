/*
 * Defines the full measurement-settings struct, which covers sound level weighting, four dosimetry
 * setups, two alarms, time history, OBA, sound recording triggers, timers, day/evening/night
 * timing, LN percentages, markers and more. Each field carries either a Newtonsoft JSON tag name
 * or JsonIgnore, string fields carry fixed marshaling sizes, and some fields carry Supported
 * attributes naming a meter type. Two explicit casts build this struct from the V1 and V2 settings
 * structs by reflection. They walk the source type's public fields, copy each into the same-named
 * field here and convert values where the types differ. They then overwrite OBATimeWeight with the
 * source's TimeWeighting.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Interface;
using Newtonsoft.Json;
using BrireTo.SDK.LorvaDex.Utilities;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// When marshaled, fields are laid out in declaration order, because a C# struct defaults to
    /// sequential layout, so inserting, removing or reordering fields moves every later offset.
    /// JSON goes by the tag names, while the casts below go by the C# field names, so renaming a
    /// field affects the casts but not the JSON.
    /// </summary>
    [Serializable]
    public struct MeasSettingsSpartan_t : ISupportByteArrayConversion
    {
        // Used by all monitors
        [JsonProperty(PropertyName = "TAG_SPL_FREQ_WEIGHT")]
        public FreqWeighting_t FrequencyWeighting;
        /// <summary>
        /// Both casts below also copy this value into OBATimeWeight, overriding whatever the source
        /// held for that field.
        /// </summary>
        [JsonProperty(PropertyName = "TAG_SPL_TIME_WEIGHT")]
        public DetectorSelect_t TimeWeighting;

        [JsonProperty(PropertyName = "TAG_PEAK_FREQ_WEIGHT")]
        public PeakWeighting_t PeakWeighting;

        // Dosimetry 1, 2, 3, 4 Setup
        [JsonProperty(PropertyName = "TAG_DOS1_ENABLED")]
        public PropOnOff_t Dos1Enable;
        [JsonProperty(PropertyName = "TAG_DOS1_CONFIG_SELECT")]
        public int Dos1ConfigSelect;
        [JsonProperty(PropertyName = "TAG_DOS1_MODE")]
        public DoseMode_t Dos1Mode;
        /// <summary>
        /// Marshaled as an inline 16-character buffer; ByValTStr keeps at most 15 characters plus
        /// the terminating null, so longer titles are cut short.
        /// </summary>
        [JsonProperty(PropertyName = "TAG_DOS1_TITLE"), MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public String Dos1Title;
        [JsonProperty(PropertyName = "TAG_DOS1_FREQ_WEIGHT")]
        public FreqWeighting_t Dos1FrequencyWeighting;
        [JsonProperty(PropertyName = "TAG_DOS1_TIME_WEIGHT")]
        public DetectorSelect_t Dos1TimeWeighting;
        [JsonProperty(PropertyName = "TAG_DOS1_PEAK_WEIGHT")]
        public PeakWeighting_t Dos1PeakWeighting;
        [JsonProperty(PropertyName = "TAG_DOS1_EXCH_RATE")]
        public ExchangeRateId_t Dos1ExchangeRate;
        [JsonProperty(PropertyName = "TAG_DOS1_THRES_ENABLE")]
        public PropOnOff_t Dos1ThresholdEnable;
        [JsonProperty(PropertyName = "TAG_DOS1_THRES_LEVEL")]
        public float Dos1ThresholdLevel;
        [JsonProperty(PropertyName = "TAG_DOS1_CRIT_LEVEL")]
        public float Dos1CriterionLevel;
        /// <summary>
        /// An int here; the V1 cast rounds a float source value into it with Convert.ToInt32.
        /// </summary>
        [JsonProperty(PropertyName = "TAG_DOS1_CRIT_TIME")]
        public int Dos1CriterionTime;
        [JsonProperty(PropertyName = "TAG_DOS1_SHIFT_TIME")]
        public float Dos1ShiftTime;

        /// <summary>
        /// Dos2 through Dos4 repeat the Dos1 fields in the same order and types; the V1 cast's
        /// CriterionTime rounding reaches all four because it matches on that name fragment.
        /// </summary>
        [JsonProperty(PropertyName = "TAG_DOS2_ENABLED")]
        public PropOnOff_t Dos2Enable;
        [JsonProperty(PropertyName = "TAG_DOS2_CONFIG_SELECT")]
        public int Dos2ConfigSelect;
        [JsonProperty(PropertyName = "TAG_DOS2_MODE")]
        public DoseMode_t Dos2Mode;
        [JsonProperty(PropertyName = "TAG_DOS2_TITLE"), MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public String Dos2Title;
        [JsonProperty(PropertyName = "TAG_DOS2_FREQ_WEIGHT")]
        public FreqWeighting_t Dos2FrequencyWeighting;
        [JsonProperty(PropertyName = "TAG_DOS2_TIME_WEIGHT")]
        public DetectorSelect_t Dos2TimeWeighting;
        [JsonProperty(PropertyName = "TAG_DOS2_PEAK_WEIGHT")]
        public PeakWeighting_t Dos2PeakWeighting;
        [JsonProperty(PropertyName = "TAG_DOS2_EXCH_RATE")]
        public ExchangeRateId_t Dos2ExchangeRate;
        [JsonProperty(PropertyName = "TAG_DOS2_THRES_ENABLE")]
        public PropOnOff_t Dos2ThresholdEnable;
        [JsonProperty(PropertyName = "TAG_DOS2_THRES_LEVEL")]
        public float Dos2ThresholdLevel;
        [JsonProperty(PropertyName = "TAG_DOS2_CRIT_LEVEL")]
        public float Dos2CriterionLevel;
        [JsonProperty(PropertyName = "TAG_DOS2_CRIT_TIME")]
        public int Dos2CriterionTime;
        [JsonProperty(PropertyName = "TAG_DOS2_SHIFT_TIME")]
        public float Dos2ShiftTime;

        [JsonProperty(PropertyName = "TAG_DOS3_ENABLED")]
        public PropOnOff_t Dos3Enable;
        [JsonProperty(PropertyName = "TAG_DOS3_CONFIG_SELECT")]
        public int Dos3ConfigSelect;
        [JsonProperty(PropertyName = "TAG_DOS3_MODE")]
        public DoseMode_t Dos3Mode;
        [JsonProperty(PropertyName = "TAG_DOS3_TITLE"), MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public String Dos3Title;
        [JsonProperty(PropertyName = "TAG_DOS3_FREQ_WEIGHT")]
        public FreqWeighting_t Dos3FrequencyWeighting;
        [JsonProperty(PropertyName = "TAG_DOS3_TIME_WEIGHT")]
        public DetectorSelect_t Dos3TimeWeighting;
        [JsonProperty(PropertyName = "TAG_DOS3_PEAK_WEIGHT")]
        public PeakWeighting_t Dos3PeakWeighting;
        [JsonProperty(PropertyName = "TAG_DOS3_EXCH_RATE")]
        public ExchangeRateId_t Dos3ExchangeRate;
        [JsonProperty(PropertyName = "TAG_DOS3_THRES_ENABLE")]
        public PropOnOff_t Dos3ThresholdEnable;
        [JsonProperty(PropertyName = "TAG_DOS3_THRES_LEVEL")]
        public float Dos3ThresholdLevel;
        [JsonProperty(PropertyName = "TAG_DOS3_CRIT_LEVEL")]
        public float Dos3CriterionLevel;
        [JsonProperty(PropertyName = "TAG_DOS3_CRIT_TIME")]
        public int Dos3CriterionTime;
        [JsonProperty(PropertyName = "TAG_DOS3_SHIFT_TIME")]
        public float Dos3ShiftTime;

        [JsonProperty(PropertyName = "TAG_DOS4_ENABLED")]
        public PropOnOff_t Dos4Enable;
        [JsonProperty(PropertyName = "TAG_DOS4_CONFIG_SELECT")]
        public int Dos4ConfigSelect;
        [JsonProperty(PropertyName = "TAG_DOS4_MODE")]
        public DoseMode_t Dos4Mode;
        [JsonProperty(PropertyName = "TAG_DOS4_TITLE"), MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public String Dos4Title;
        [JsonProperty(PropertyName = "TAG_DOS4_FREQ_WEIGHT")]
        public FreqWeighting_t Dos4FrequencyWeighting;
        [JsonProperty(PropertyName = "TAG_DOS4_TIME_WEIGHT")]
        public DetectorSelect_t Dos4TimeWeighting;
        [JsonProperty(PropertyName = "TAG_DOS4_PEAK_WEIGHT")]
        public PeakWeighting_t Dos4PeakWeighting;
        [JsonProperty(PropertyName = "TAG_DOS4_EXCH_RATE")]
        public ExchangeRateId_t Dos4ExchangeRate;
        [JsonProperty(PropertyName = "TAG_DOS4_THRES_ENABLE")]
        public PropOnOff_t Dos4ThresholdEnable;
        [JsonProperty(PropertyName = "TAG_DOS4_THRES_LEVEL")]
        public float Dos4ThresholdLevel;
        [JsonProperty(PropertyName = "TAG_DOS4_CRIT_LEVEL")]
        public float Dos4CriterionLevel;
        [JsonProperty(PropertyName = "TAG_DOS4_CRIT_TIME")]
        public int Dos4CriterionTime;

        [JsonProperty(PropertyName = "TAG_DOS4_SHIFT_TIME")]
        public float Dos4ShiftTime;

        // Alarm Outputs
        [JsonProperty(PropertyName = "TAG_ALARM1_ENABLE")]
        public PropOnOff_t Alarm1Enable;
        [JsonProperty(PropertyName = "TAG_ALARM1_LED_INDICATOR")]
        public PropOnOff_t Alarm1LEDIndicator;
        [JsonProperty(PropertyName = "TAG_ALARM1_SOURCE")]
        public DosAlarmSrc_t Alarm1Source;
        [JsonProperty(PropertyName = "TAG_ALARM1_ACTION_LEVEL")]
        public float Alarm1ActionLevel;
        [JsonProperty(PropertyName = "TAG_ALARM1_LIMIT_LEVEL")]
        public float Alarm1LimitLevel;

        [JsonProperty(PropertyName = "TAG_ALARM2_ENABLE")]
        public PropOnOff_t Alarm2Enable;
        [JsonProperty(PropertyName = "TAG_ALARM2_LED_INDICATOR")]
        public PropOnOff_t Alarm2LEDIndicator;
        [JsonProperty(PropertyName = "TAG_ALARM2_SOURCE")]
        public DosAlarmSrc_t Alarm2Source;
        [JsonProperty(PropertyName = "TAG_ALARM2_ACTION_LEVEL")]
        public float Alarm2ActionLevel;
        /// <summary>
        /// The reflection casts match by exact name, so a source struct must spell this field with
        /// the same underscore for its value to carry over; otherwise it stays zero.
        /// </summary>
        [JsonProperty(PropertyName = "TAG_ALARM2_LIMIT_LEVEL")]
        public float Alarm2_LimitLevel;

        // Time History Recording
        [JsonProperty(PropertyName = "TAG_TIME_HIST_ENABLE")]
        public PropOnOff_t TimeHistoryEnable;
        [JsonProperty(PropertyName = "TAG_TIME_HIST_PERIOD")]
        public int TimeHistoryPeriod;
        [Supported(MeterType.M730)]
        [JsonProperty(PropertyName = "TAG_TIME_HIST_METRIC")]
        public UInt32 TimeHistoryFlags;

        // OBA Recording Selection
        [JsonProperty(PropertyName = "TAG_OBA_ENABLE")]
        public PropObaSetting_t OBAEnable;
        [JsonProperty(PropertyName = "TAG_OBA_FREQ_WEIGHT")]
        public FreqWeighting_t OBAFreqWeight;

        // Event Recording Settings
        [JsonProperty(PropertyName = "TAG_EVENT_SR_ENABLE")]
        public PropOnOff_t EventSoundRecEnable;
        [JsonProperty(PropertyName = "TAG_EVENT_SR_TRIG_SRC")]
        public UInt32 SoundRecTrigSrc;
        [JsonProperty(PropertyName = "TAG_EVENT_SR_TRIG_LVL")]
        public float SoundRecTrigLvl;
        [JsonProperty(PropertyName = "TAG_EVENT_SR_MIN_INTERVAL")]
        public UInt32 SoundRecMinInterval;
        [JsonProperty(PropertyName = "TAG_EVENT_SR_PERIOD")]
        public UInt32 SoundRecEventPeriod;
        [JsonProperty(PropertyName = "TAG_EVENT_SR_PRE_PERIOD")]
        public UInt32 SoundRecPreEventPeriod;

        [JsonProperty(PropertyName = "TAG_SPL1_LVL")]
        public float SPL1;
        [JsonProperty(PropertyName = "TAG_SPL2_LVL")]
        public float SPL2;

        // Peak Triggers 

        [JsonProperty(PropertyName = "TAG_PEAK1_LVL")]
        public float Peak1;
        [JsonProperty(PropertyName = "TAG_PEAK2_LVL")]
        public float Peak2;
        [JsonProperty(PropertyName = "TAG_PEAK3_LVL")]
        public float Peak3;

        // Auto Calibration
        [JsonProperty(PropertyName = "TAG_AUTO_CAL_ENABLE")]
        public PropOnOff_t AutoCalEnable;


        // Timer Settings
        [JsonProperty(PropertyName = "TAG_TIMER_MODE")]
        public TimerMode_t TimerMode;
        /// <summary>
        /// The start and stop dates are unsigned integers that go through IntToYYYMMDDJsonConverter
        /// only in JSON; the marshaled layout and the reflection casts see the plain integer.
        /// </summary>
        [JsonProperty(PropertyName = "TAG_TIMER_START_DATE")]
        [JsonConverter(typeof(IntToYYYMMDDJsonConverter))]
        public UInt32 TimerStartDate;
        [JsonProperty(PropertyName = "TAG_TIMER_STOP_DATE")]
        [JsonConverter(typeof(IntToYYYMMDDJsonConverter))]
        public UInt32 TimerStopDate;


        // Timer 1
        [JsonProperty(PropertyName = "TAG_TIMER1_START")]
        [JsonConverter(typeof(IntToHHMMSSJsonConverter))]
        public int Timer1StartTime;
        /// <summary>
        /// The timer times and TimedStopDuration are ints handled in JSON by
        /// IntToHHMMSSJsonConverter; Timer1 has no enable field, unlike Timer2 and Timer3.
        /// </summary>
        [JsonProperty(PropertyName = "TAG_TIMER1_STOP")]
        [JsonConverter(typeof(IntToHHMMSSJsonConverter))]
        public int Timer1StopTime;

        // Timer 2
        [JsonProperty(PropertyName = "TAG_TIMER2_ENABLE")]
        public PropOnOff_t Timer2Enable;
        [JsonProperty(PropertyName = "TAG_TIMER2_START")]
        [JsonConverter(typeof(IntToHHMMSSJsonConverter))]
        public int Timer2StartTime;
        [JsonProperty(PropertyName = "TAG_TIMER2_STOP")]
        [JsonConverter(typeof(IntToHHMMSSJsonConverter))]
        public int Timer2StopTime;

        [JsonProperty(PropertyName = "TAG_TIMER3_ENABLE")]
        public PropOnOff_t Timer3Enable;
        [JsonProperty(PropertyName = "TAG_TIMER3_START")]
        [JsonConverter(typeof(IntToHHMMSSJsonConverter))]
        public int Timer3StartTime;
        [JsonProperty(PropertyName = "TAG_TIMER3_STOP")]
        [JsonConverter(typeof(IntToHHMMSSJsonConverter))]
        public int Timer3StopTime;

        [JsonProperty(PropertyName = "TAG_TIMED_STOP_DURATION")]
        [JsonConverter(typeof(IntToHHMMSSJsonConverter))]
        public int TimedStopDuration;
        [JsonProperty(PropertyName = "TAG_DAILY_TIMER_MERGE")]
        public PropOnOff_t DailyTimerMerge;

        // Continuous Mode Reset
        [JsonProperty(PropertyName = "TAG_CONT_MODE_INTERVAL")]
        public ContModeInterval_t ContModeInterval;


        // Day Nite Timing 
        [JsonProperty(PropertyName = "TAG_DAY_TIME")]
        public int DayTime;
        [JsonProperty(PropertyName = "TAG_EVENING_TIME")]
        public int EveningTime;
        [JsonProperty(PropertyName = "TAG_EVENING_PENALTY")]
        public float EveningPenalty;
        [JsonProperty(PropertyName = "TAG_NIGHT_TIME")]
        public int NightTime;
        [JsonProperty(PropertyName = "TAG_NIGHT_PENALTY")]
        public float NightPenalty;
        [JsonProperty(PropertyName = "TAG_LN_ENABLE")]
        public PropOnOff_t LNEnable;
        [JsonProperty(PropertyName = "TAG_LN_PERC_1")]
        public float LNPerc1;
        [JsonProperty(PropertyName = "TAG_LN_PERC_2")]
        public float LNPerc2;
        [JsonProperty(PropertyName = "TAG_LN_PERC_3")]
        public float LNPerc3;
        [JsonProperty(PropertyName = "TAG_LN_PERC_4")]
        public float LNPerc4;
        [JsonProperty(PropertyName = "TAG_LN_PERC_5")]
        public float LNPerc5;
        [JsonProperty(PropertyName = "TAG_LN_PERC_6")]
        public float LNPerc6;

        [JsonProperty(PropertyName = "TAG_LN_FREQ_WT")]
        public FreqWeighting_t LNFrequencyWeighting;
        [JsonProperty(PropertyName = "TAG_LN_TIME_WT")]
        public DetectorSelect_t LNTimeWeighting;

        [JsonProperty(PropertyName = "TAG_MEAS_HIST_ENABLE")]
        public PropOnOff_t MeasHistEnable;
        [JsonProperty(PropertyName = "TAG_MEAS_HIST_INTERVAL")]
        public int MeasHistInterval;

        [JsonProperty(PropertyName = "TAG_20DB_GAIN_ENABLE")]
        public PropOnOff_t GainEnable;

        [JsonProperty(PropertyName = "TAG_TIME_HIST_OBA_ENABLE")]
        public PropOnOff_t TimeHistOBAEnable;

        // Markers
        [JsonProperty(PropertyName = "TAG_MARKER_1_NAME"), MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public String Marker1;
        /// <summary>
        /// Each marker name is an inline 64-character buffer, keeping at most 63 characters when
        /// marshaled.
        /// </summary>
        [JsonProperty(PropertyName = "TAG_MARKER_2_NAME"), MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public String Marker2;
        [JsonProperty(PropertyName = "TAG_MARKER_3_NAME"), MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public String Marker3;
        [JsonProperty(PropertyName = "TAG_MARKER_4_NAME"), MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public String Marker4;
        [JsonProperty(PropertyName = "TAG_MARKER_5_NAME"), MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public String Marker5;
        [JsonProperty(PropertyName = "TAG_MARKER_6_NAME"), MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public String Marker6;
        [JsonProperty(PropertyName = "TAG_MARKER_7_NAME"), MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public String Marker7;
        [JsonProperty(PropertyName = "TAG_MARKER_8_NAME"), MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public String Marker8;
        [JsonProperty(PropertyName = "TAG_MARKER_9_NAME"), MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public String Marker9;
        [JsonProperty(PropertyName = "TAG_MARKER_10_NAME"), MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public String Marker10;

        [JsonProperty(PropertyName = "TAG_TIME_HIST_PWR_ENABLE")]
        public PropOnOff_t TimeHistPwrEnable;
        [JsonProperty(PropertyName = "TAG_OBA_TIME_WT")]
        public DetectorSelect_t OBATimeWeight;       // Time History OBA Time Weight


        [JsonProperty(PropertyName = "TAG_TIME_HIST_MIN_MAX")]
        public MinMaxSelect_t TimeHistMinMax;

        // MetricsModel 2
        [Supported(MeterType.M821)]
        [JsonProperty(PropertyName = "TAG_TIME_HIST_FLAGS_0")]
        public TimeHistoryMetricFlags TimeHistFlags1;
        // MetricsModel 2
        [Supported(MeterType.M821)]
        [JsonProperty(PropertyName = "TAG_TIME_HIST_FLAGS_1")]
        public TimeHistoryMetricFlags_B2 TimeHistFlags2;
        // MetricsModel 2
        [Supported(MeterType.M821)]
        [JsonProperty(PropertyName = "TAG_TIME_HIST_FLAGS_2")]
        public TimeHistoryMetricFlags_B3 TimeHistFlags3;
        // MetricsModel 2
        [Supported(MeterType.M821)]
        [JsonProperty(PropertyName = "TAG_TIME_HIST_FLAGS_3")]
        public TimeHistoryMetricFlags_B4 TimeHistFlags4;
        /// <summary>
        /// JsonIgnore keeps these fields out of JSON, but they stay in the marshaled layout. The
        /// casts below still copy them whenever the source struct has a field of the same name,
        /// because the casts read neither JsonIgnore nor Supported.
        /// </summary>
        [Supported(MeterType.M730)]
        [JsonIgnore]
        public SoundRecSampleRate SoundRecSampleRate;
        [Supported(MeterType.M730)]
        [JsonIgnore]
        public SoundRecFormat SoundRecFormat;
        [Supported(MeterType.M821)]
        [JsonProperty(PropertyName = "TAG_INTERVAL_TIME_SYNC")]
        public PropOnOff_t IntervalTimeSync;

        [JsonIgnore]
        public PropOnOff_t CalCheckEnable;
        [JsonIgnore]
        public UInt32 CalCheckTime;

        [JsonIgnore]
        public UInt32 RoomAcousticsEnableFlags;

        // SR Gain Control 
        [Supported(MeterType.M821)]
        [JsonProperty(PropertyName = "TAG_SR_GAIN")]
        public DecibleGain SoundRecGain;




        /// <summary>
        /// Starts from a default struct, so fields that V1 lacks come back as zero, as null strings
        /// or as the zero value of their enum.
        /// </summary>
        public static explicit operator MeasSettingsSpartan_t(MeasSettingsSpartanV1_t v)
        {

            var msSpartan = new MeasSettingsSpartan_t();

            // Boxing the struct once and writing through reflection into newObj is what makes the
            // writes stick; msSpartan itself is untouched until the unboxing after the loop.
            object obj = v;
            object newObj = msSpartan;
            Type universalType = typeof(MeasSettingsSpartanV1_t);
            Type deviceInfoSpartanType = typeof(MeasSettingsSpartan_t);

            // Only public fields of V1 are visited, in no guaranteed order; each needs a
            // same-named field here, or GetField returns null and the SetValue call throws.
            foreach (FieldInfo fieldInfo in universalType.GetFields())
            {
                FieldInfo deviceInfoFieldInfo = deviceInfoSpartanType.GetField(fieldInfo.Name);
                // Any V1 field whose name contains CriterionTime, the four DosN CriterionTime
                // fields among them, is unboxed as float, so it must be exactly a float in V1.
                // Convert.ToInt32 rounds halves to the even neighbor: 7.6 becomes 8, 8.5 becomes 8
                // and 9.5 becomes 10. A value outside the int range throws OverflowException.
                if (fieldInfo.Name.Contains("CriterionTime"))
                {
                    var f = (float)fieldInfo.GetValue(obj);
                    deviceInfoFieldInfo.SetValue(newObj, Convert.ToInt32(f));
                }
                else
                {
                    // Every other field is copied as is, which needs the same type on both sides,
                    // or SetValue throws ArgumentException.
                    deviceInfoFieldInfo.SetValue(newObj, fieldInfo.GetValue(obj));
                }

            }
            // The unboxed copy replaces msSpartan, since the original local was copied into the
            // box and never changed.
            msSpartan = (MeasSettingsSpartan_t)newObj;
            // Set after the loop, so it wins over any OBATimeWeight copied from V1: in this cast
            // the OBA time weight always ends up equal to the main time weighting.
            msSpartan.OBATimeWeight = v.TimeWeighting;
            return msSpartan;
        }

        /// <summary>
        /// Same scheme as the V1 cast, with enum conversion in place of the CriterionTime rounding;
        /// fields that V2 lacks stay at their defaults.
        /// </summary>
        public static explicit operator MeasSettingsSpartan_t(MeasSettingsSpartanV2_t v)
        {

            var msSpartan = new MeasSettingsSpartan_t();

            object obj = v;
            object newObj = msSpartan;
            Type universalType = typeof(MeasSettingsSpartanV2_t);
            Type deviceInfoSpartanType = typeof(MeasSettingsSpartan_t);

            // The order of the fields does not matter, because each field is written once and the
            // OBATimeWeight override runs after the loop.
            foreach (FieldInfo fieldInfo in universalType.GetFields())
            {
                FieldInfo deviceInfoFieldInfo = deviceInfoSpartanType.GetField(fieldInfo.Name);

                // Taken only when the field here is an enum and the V2 field has a different type;
                // same-typed enums and non-enum fields fall through to the direct copy.
                if (deviceInfoFieldInfo.FieldType.IsEnum && deviceInfoFieldInfo.FieldType != fieldInfo.FieldType)
                {
                    object objValue = fieldInfo.GetValue(obj);
                    // The source value is unboxed as int and looked up by number in the
                    // destination enum. Parsing that name gives back the destination member with
                    // the same number, so values map by number, not by name. For example, a source
                    // value of 2 becomes whichever destination member is defined as 2.
                    string enumName = Enum.GetName(deviceInfoFieldInfo.FieldType, (int)objValue);
                    // When the destination enum defines no member with that number, GetName
                    // returns null and the field keeps its default of zero instead of failing.
                    if (!string.IsNullOrEmpty(enumName)) {
                        deviceInfoFieldInfo.SetValue(newObj, Enum.Parse(deviceInfoFieldInfo.FieldType, enumName));
                    }
                }
                else
                {
                    deviceInfoFieldInfo.SetValue(newObj, fieldInfo.GetValue(obj));
                }

            }
            msSpartan = (MeasSettingsSpartan_t)newObj;
            // As in the V1 cast, the main time weighting overrides any copied OBATimeWeight.
            msSpartan.OBATimeWeight = v.TimeWeighting;
            return msSpartan;
        }


    };
}
