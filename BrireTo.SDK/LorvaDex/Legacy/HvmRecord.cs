using System;
using System.Collections.Generic;
using BrireTo.SDK.LorvaDex.Base;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// One record of a vibration meter (HVM) file: its setup, summary figures, time history, and
    /// the hand-arm and whole-body figures worked out from them. Levels are in SelectedUnits.
    /// </summary>
    [Serializable]
    public class HvmRecord : LDRecordBase
    {
        /// <summary>
        /// The level at which a raw value reads as over range (HvmConvert.GetLevelInMeters caps
        /// there).
        /// </summary>
        private const float OverRangeLevel = 1.842e+9f;

        /// <summary>
        /// The displayable metrics of the record by name, per operating mode; filled by
        /// DisplayableMetricHelpers.LoadDisplayableMetrics from the [DisplayableMetric] members.
        /// </summary>
        public static Dictionary<OperatingMode, Dictionary<string, Func<ILDRecord, float>>> MetricLookup { get; } =
            new Dictionary<OperatingMode, Dictionary<string, Func<ILDRecord, float>>>
            {
                { OperatingMode.HandArm, new Dictionary<string, Func<ILDRecord, float>>() },
                { OperatingMode.WholeBody, new Dictionary<string, Func<ILDRecord, float>>() }
            };

        #region Meta data
        public bool DisplayLimitLine { get; set; }
        public double LimitLineValue { get; set; }
        #endregion

        #region Setup
        public OperatingMode Mode { get; set; }
        public IntervalTimeEnum IntervalTime { get; set; }
        public AxisGain Gain_X { get; set; }
        public AxisGain Gain_Y { get; set; }
        public AxisGain Gain_Z { get; set; }
        /// <summary>Store time in seconds.</summary>
        public int Duration { get; set; }
        public SensorType Accelerometer { get; set; }
        public IntMethod Integration { get; set; }
        public HvmUnits SelectedUnits { get; set; }
        public string SelectedUnitsString { get; set; }
        public ReferenceLevel dBReference { get; set; }
        public float Sum_X { get; set; }
        public float Sum_Y { get; set; }
        public float Sum_Z { get; set; }
        public Weighting Weight_X { get; set; }
        public Weighting Weight_Y { get; set; }
        public Weighting Weight_Z { get; set; }
        public AcDcOut AcDcOut_X { get; set; }
        public AcDcOut AcDcOut_Y { get; set; }
        public AcDcOut AcDcOut_Z { get; set; }
        public AutoStoreMode AutoStoreData { get; set; }
        public StorePeakEn StorePeak { get; set; }
        /// <summary>Sensitivities in m/s².</summary>
        public double Sensitivity_X { get; set; }
        public double Sensitivity_Y { get; set; }
        public double Sensitivity_Z { get; set; }
        public ExposureRef ExposureReference { get; set; }
        #endregion

        #region Record
        /// <summary>The file register number, or "first to last" for merged records.</summary>
        public string FileRegNum { get; set; }
        public string FileName { get; set; }
        public int FileID { get; set; }
        public DateTime MeasStartTime { get; set; }

        /// <summary>
        /// The run time in whole seconds, as the translator counts it; the same value as the
        /// base record's unsigned run time.
        /// </summary>
        public new int RunTimeSeconds
        {
            get { return (int)base.RunTimeSeconds; }
            set { base.RunTimeSeconds = (uint)value; }
        }

        public bool RunInterrupted { get; set; }
        public bool MissingSummary { get; set; }
        #endregion

        #region Time history
        public int NumberOfTimeSlots { get; set; }
        public int TimeHistoryIndex { get; set; }
        public int NumberOfWraps { get; set; }
        public List<H1IntervalData> HVMSampleData { get; set; } = new List<H1IntervalData>();
        public List<DateTime> TimeStamp { get; set; } = new List<DateTime>();
        #endregion

        #region Summary
        public float OvAminX { get; set; }
        public float OvAminY { get; set; }
        public float OvAminZ { get; set; }
        public float OvAminSum { get; set; }
        public float OvAmaxX { get; set; }
        public float OvAmaxY { get; set; }
        public float OvAmaxZ { get; set; }
        public float OvAmaxSum { get; set; }
        [DisplayableMetric]
        public float OvAmpX { get; set; }
        [DisplayableMetric]
        public float OvAmpY { get; set; }
        [DisplayableMetric]
        public float OvAmpZ { get; set; }
        [DisplayableMetric]
        public float OvAmpSum { get; set; }
        [DisplayableMetric]
        public float OvAeqX { get; set; }
        [DisplayableMetric]
        public float OvAeqY { get; set; }
        [DisplayableMetric]
        public float OvAeqZ { get; set; }
        [DisplayableMetric]
        public float OvAeqSum { get; set; }
        [DisplayableMetric(OperatingMode.WholeBody)]
        public float OvVdvX { get; set; }
        [DisplayableMetric(OperatingMode.WholeBody)]
        public float OvVdvY { get; set; }
        [DisplayableMetric(OperatingMode.WholeBody)]
        public float OvVdvZ { get; set; }
        [DisplayableMetric(OperatingMode.WholeBody)]
        public float OvVdvSum { get; set; }
        public float OvCFmpX { get; set; }
        public float OvCFmpY { get; set; }
        public float OvCFmpZ { get; set; }
        public float OvCFmpSum { get; set; }
        public float AeqkX { get; set; }
        public float AeqkY { get; set; }
        public float AeqkZ { get; set; }
        #endregion

        #region Exposure
        [DisplayableMetric(OperatingMode.WholeBody)]
        public float WholeBodyA8 { get; set; }
        public float A1X { get; set; }
        public float A2X { get; set; }
        public float A4X { get; set; }
        public float A8X { get; set; }
        public float A8ExpX { get; set; }
        public float A1Y { get; set; }
        public float A2Y { get; set; }
        public float A4Y { get; set; }
        public float A8Y { get; set; }
        public float A8ExpY { get; set; }
        public float A1Z { get; set; }
        public float A2Z { get; set; }
        public float A4Z { get; set; }
        public float A8Z { get; set; }
        public float A8ExpZ { get; set; }
        public float A1Sum { get; set; }
        public float A2Sum { get; set; }
        public float A4Sum { get; set; }
        [DisplayableMetric(OperatingMode.HandArm)]
        public float A8Sum { get; set; }
        public float A8ExpSum { get; set; }
        public float PE_Sum { get; set; }
        #endregion

        /// <summary>
        /// The meter keeps no TMS time history.
        /// </summary>
        public override bool TmsEnabled
        {
            get { return false; }
        }

        /// <summary>
        /// The time stamp (ticks) of a time history slot.
        /// </summary>
        public override long GetTimeHistoryTimestamp(int entryNum)
        {
            return TimeStamp[entryNum].Ticks;
        }

        /// <summary>
        /// The units string of the selected units for the integration given: an acceleration
        /// ("m/s²"), once integrated a velocity ("m/s"), twice a displacement ("m"); g and dB stay.
        /// </summary>
        public string GetPreferredUnits(IntMethod integration)
        {
            string length;
            switch (SelectedUnits)
            {
                case HvmUnits.M_PerSecSq:
                    length = "m";
                    break;
                case HvmUnits.Cm_PerSecSq:
                    length = "cm";
                    break;
                case HvmUnits.Ft_PerSecSq:
                    length = "ft";
                    break;
                case HvmUnits.Inch_PerSecSq:
                    length = "in";
                    break;
                case HvmUnits.g:
                    return "g";
                default:
                    return "dB";
            }
            if (integration == IntMethod.None)
            {
                return length + "/s²";
            }
            return (integration == IntMethod.Single) ? length + "/s" : length;
        }

        /// <summary>
        /// Limits the slot's rms and peak levels to the over-range level, as GetA8Value does for
        /// Aeq: a value converted from a capped raw level can exceed it.
        /// </summary>
        public void LimitRmsAndPeak(H1IntervalData interval)
        {
            interval.RmsX = Math.Min(interval.RmsX, OverRangeLevel);
            interval.RmsY = Math.Min(interval.RmsY, OverRangeLevel);
            interval.RmsZ = Math.Min(interval.RmsZ, OverRangeLevel);
            interval.RmsSum = Math.Min(interval.RmsSum, OverRangeLevel);
            interval.PeakX = Math.Min(interval.PeakX, OverRangeLevel);
            interval.PeakY = Math.Min(interval.PeakY, OverRangeLevel);
            interval.PeakZ = Math.Min(interval.PeakZ, OverRangeLevel);
            interval.PeakSum = Math.Min(interval.PeakSum, OverRangeLevel);
        }
    }
}
