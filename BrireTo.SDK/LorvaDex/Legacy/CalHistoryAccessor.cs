using System;
using System.Collections.Generic;
using System.Linq;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// The calibration history of the meters, oldest first, that the translators look post
    /// calibrations up in.
    /// </summary>
    public static class CalHistoryAccessor
    {
        public static List<Calibration> CalHistory { get; } = new List<Calibration>();

        /// <summary>
        /// Sorts the history by date and sets each calibration's Deviation to the change of its
        /// sensitivity (-20·log10 of the scale, in dB) since the meter's calibration before it;
        /// a meter's first calibration has none.
        /// </summary>
        public static void CalculateDeviations()
        {
            CalHistory.Sort((a, b) => a.CalibrationDate.CompareTo(b.CalibrationDate));
            foreach (var meter in CalHistory.GroupBy(c => (c.MeterModel, c.SerialNumber)))
            {
                Calibration previous = null;
                foreach (Calibration cal in meter)
                {
                    cal.Deviation = previous == null ? 0f : Sensitivity(cal) - Sensitivity(previous);
                    previous = cal;
                }
            }
        }

        private static float Sensitivity(Calibration cal)
        {
            return -(float)(20 * Math.Log10(cal.CalibrationScale));
        }
    }
}
