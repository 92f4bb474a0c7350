using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Extension
{
    /// <summary>
    /// Unit and time conversions of vibration meter (HVM) values.
    /// </summary>
    public static class HvmExtensions
    {
        /// <summary>
        /// A level in m/s² in the units, dB reference and integration the record is set to.
        /// </summary>
        public static float FromMps2(this float value, HvmRecord record)
        {
            return (float)HvmConvert.FromMps2(value, record.SelectedUnits, record.dBReference, record.Integration);
        }

        /// <summary>
        /// A level given in the units, dB reference and integration named, in m/s².
        /// </summary>
        public static double FromSpecifiedUnitsToMpS2(this double value, HvmUnits units, ReferenceLevel reference, IntMethod integration)
        {
            return HvmConvert.ToMps2(value, units, reference, integration);
        }

        /// <summary>
        /// The averaging period in seconds: the spacing of the time history slots.
        /// </summary>
        public static int GetHvmAverageTime(this IntervalTimeEnum interval)
        {
            switch (interval)
            {
                case IntervalTimeEnum.Sec1:
                    return 1;
                case IntervalTimeEnum.Sec2:
                    return 2;
                case IntervalTimeEnum.Sec5:
                    return 5;
                case IntervalTimeEnum.Sec10:
                    return 10;
                case IntervalTimeEnum.Sec20:
                    return 20;
                case IntervalTimeEnum.Sec30:
                    return 30;
                case IntervalTimeEnum.Min1:
                    return 60;
                case IntervalTimeEnum.Min2:
                    return 120;
                case IntervalTimeEnum.Min5:
                    return 300;
                case IntervalTimeEnum.Min10:
                    return 600;
                case IntervalTimeEnum.Min20:
                    return 1200;
                case IntervalTimeEnum.Min30:
                    return 1800;
                case IntervalTimeEnum.Hour1:
                    return 3600;
                default:
                    return 0;
            }
        }
    }
}
