using System;

namespace BrireTo.SDK.LorvaDex.Extension
{
    public static class SensitivityExtensions
    {
        /// <summary>
        /// A microphone sensitivity as two columns: dB re 1 V/Pa and mV/Pa, with the given
        /// decimals and, with includeUnits, their units. The value is in mV/Pa when
        /// valueInMilliVolts, else in dB re 1 V/Pa.
        /// </summary>
        public static (string dB, string mV) TwoColSensitivity(this float sensitivity, bool includeUnits, int decimals, bool valueInMilliVolts)
        {
            double mV = valueInMilliVolts ? sensitivity : 1000.0 * Math.Pow(10.0, sensitivity / 20.0);
            double dB = valueInMilliVolts ? 20.0 * Math.Log10(sensitivity / 1000.0) : sensitivity;
            string format = "F" + decimals;
            return (dB.ToString(format) + (includeUnits ? " dB re 1V/Pa" : string.Empty),
                    mV.ToString(format) + (includeUnits ? " mV/Pa" : string.Empty));
        }
    }
}
