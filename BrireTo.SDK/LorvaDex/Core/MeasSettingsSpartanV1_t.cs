using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Version 1 measurement settings: the fields of MeasSettingsSpartanV2_t, with the four
    /// Dos*CriterionTime fields stored as float (the V2 and MeasSettingsSpartan_t conversions round
    /// them). Every field name exists in MeasSettingsSpartanV2_t and MeasSettingsSpartan_t.
    /// </summary>
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct MeasSettingsSpartanV1_t : ISupportByteArrayConversion
    {
        // Basic Setup Menu
        public FreqWeighting_t FrequencyWeighting;
        public DetectorSelect_t TimeWeighting;
        public PeakWeighting_t PeakWeighting;

        public PropOnOff_t Dos1Enable;       // Enable or Disable the dosimeter.
        public Int32 Dos1ConfigSelect;  // the configuration used for this dosimeter.
        public DoseMode_t Dos1Mode;  // measurement mode to use.
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)] public string Dos1Title;  // User-entered title string

        public FreqWeighting_t Dos1FrequencyWeighting;
        public DetectorSelect_t Dos1TimeWeighting;
        public PeakWeighting_t Dos1PeakWeighting;
        public ExchangeRateId_t Dos1ExchangeRate;
        public PropOnOff_t Dos1ThresholdEnable;  // Use threshold
        public float Dos1ThresholdLevel;    // What is the noise threshold level?
        public float Dos1CriterionLevel;  // the value used to measure the dose.
        public float Dos1CriterionTime;  // The duration in Minutes used to calculte the criterion - 8 or 12 HRS
        public float Dos1ShiftTime;  // Shift length in hours

        public PropOnOff_t Dos2Enable;       // Enable or Disable the dosimeter.
        public Int32 Dos2ConfigSelect;  // the configuration used for this dosimeter.
        public DoseMode_t Dos2Mode;  // measurement mode to use.
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string Dos2Title;  // User-entered title string
        public FreqWeighting_t Dos2FrequencyWeighting;
        public DetectorSelect_t Dos2TimeWeighting;
        public PeakWeighting_t Dos2PeakWeighting;
        public ExchangeRateId_t Dos2ExchangeRate;
        public PropOnOff_t Dos2ThresholdEnable;  // Use threshold
        public float Dos2ThresholdLevel;    // What is the noise threshold level?
        public float Dos2CriterionLevel;  // the value used to measure the dose.
        public float Dos2CriterionTime;  // The duration in Minutes used to calculte the criterion - 8 or 12 HRS
        public float Dos2ShiftTime;  // Shift length in hours

        public PropOnOff_t Dos3Enable;       // Enable or Disable the dosimeter.
        public Int32 Dos3ConfigSelect;  // the configuration used for this dosimeter.
        public DoseMode_t Dos3Mode;  // measurement mode to use.
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)] public string Dos3Title;  // User-entered title string
        public FreqWeighting_t Dos3FrequencyWeighting;
        public DetectorSelect_t Dos3TimeWeighting;
        public PeakWeighting_t Dos3PeakWeighting;
        public ExchangeRateId_t Dos3ExchangeRate;
        public PropOnOff_t Dos3ThresholdEnable;  // Use threshold
        public float Dos3ThresholdLevel;    // What is the noise threshold level?
        public float Dos3CriterionLevel;  // the value used to measure the dose.
        public float Dos3CriterionTime;  // The duration in Minutes used to calculte the criterion - 8 or 12 HRS
        public float Dos3ShiftTime;  // Shift length in hours

        public PropOnOff_t Dos4Enable;       // Enable or Disable the dosimeter.
        public Int32 Dos4ConfigSelect;  // the configuration used for this dosimeter.
        public DoseMode_t Dos4Mode;  // measurement mode to use.
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)] public string Dos4Title;  // User-entered title string
        public FreqWeighting_t Dos4FrequencyWeighting;
        public DetectorSelect_t Dos4TimeWeighting;
        public PeakWeighting_t Dos4PeakWeighting;
        public ExchangeRateId_t Dos4ExchangeRate;
        public PropOnOff_t Dos4ThresholdEnable;  // Use threshold
        public float Dos4ThresholdLevel;    // What is the noise threshold level?
        public float Dos4CriterionLevel;  // the value used to measure the dose.
        public float Dos4CriterionTime;  // The duration in Minutes used to calculte the criterion - 8 or 12 HRS
        public float Dos4ShiftTime;  // Shift length in hours

        public PropOnOff_t Alarm1Enable;     // Alarm 1 enable or disabled (plural allowed)
        public PropOnOff_t Alarm1LEDIndicator;
        public DosAlarmSrc_t Alarm1Source;   // Alarm 1 sound source.
        public float Alarm1ActionLevel;  // Alarm 1 action level.
        public float Alarm1LimitLevel;  // Alarm 1 limit leveld
        public PropOnOff_t Alarm2Enable;     // Alarm 2 enable or disabled (plural allowed)
        public PropOnOff_t Alarm2LEDIndicator;
        public DosAlarmSrc_t Alarm2Source;  // Alarm 2 sound source.
        public float Alarm2ActionLevel;  // Alarm 2 action level.
        public float Alarm2_LimitLevel;  // Alarm 2 limit level

        public PropOnOff_t TimeHistoryEnable;    // Enable or disable time history measurement.
        public DosTimeHistPeriod_t TimeHistoryPeriod;  // set the measurement integration period (should not exceed 1hr)
        public UInt32 TimeHistoryFlags; // flags from theDOS_THF_* group

        public PropOnOff_t OBAEnable;        // Enable or Disable the 1/3rd octave spectrum analyzer
        public FreqWeighting_t OBAFreqWeight; // The frequency weighting for this measurement.

        public PropOnOff_t EventSoundRecEnable;
        // These events will be used for SPLLog recording and event sound recording.
        public UInt32 SoundRecTrigSrc;   // The source to trigger Event SPLLog/Sound recording
        public float SoundRecTrigLvl;  // The trigger level for the source. // dB or pRes
        public UInt32 SoundRecMinInterval;  // No matter many events occur, the meter will not record more often than this interval. // seconds.
        public UInt32 SoundRecEventPeriod; // The length of sound and event recording (CPI) // seconds
        public UInt32 SoundRecPreEventPeriod;  // The sound and event recording into the measurement is this many seconds before the trigger. // seconds.
        public float SPL1;
        public float SPL2;
        public float Peak1;
        public float Peak2;
        public float Peak3;
        public PropOnOff_t AutoCalEnable;
        public TimerMode_t TimerMode;     // Manual, Immediate 10s, Timed (any day), Daily Timer
        public UInt32 TimerStartDate;  // Dates are YYMMDD format
        public UInt32 TimerStopDate;  // dates are YYMMDD format
        public Int32 Timer1StartTime;  // the minute of the day to start the measurements.
        public Int32 Timer1StopTime;  // the minute of the day to stop the measurements.
        public PropOnOff_t Timer2Enable;
        public Int32 Timer2StartTime;  // the minute of the day to start the measurements.
        public Int32 Timer2StopTime;  // the minute of the day to stop the measurements.
        public PropOnOff_t Timer3Enable;
        public Int32 Timer3StartTime;  // the minute of the day to start the measurements.
        public Int32 Timer3StopTime;  // the minute of the day to stop the measurements.
        public Int32 TimedStopDuration;  // The amount of time to keep the meter running when a stop-delay is captured in a daily timer operation (min)
        public PropOnOff_t DailyTimerMerge;    // A Timed Stop event will be merged with the subsequent Timer 1, 2, or 3 Start event, without stopping the meter. [true] or Dailytimer events will be prefaced with a DailyStop event and followed by the appropriate DailyStart event, stopping the measurement. [false].
    }
}
