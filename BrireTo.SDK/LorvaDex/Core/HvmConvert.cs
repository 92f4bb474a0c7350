using BrireTo.SDK.LorvaDex.Legacy;
using System;

namespace BrireTo.SDK.LorvaDex.Core
{
    public class HvmConvert : LDConvert
    {
        public static float GetLevelInMeters(double value, IntMethod integration = IntMethod.None)
        {
            var _x = 0.0;

            // 2 to the power value/512: 5120 gives 1024, or 102.4 after single integration.
            var _a = value / 512d; // (note. do not simplify. observe op order)
            _x = Math.Pow(2, _a);

            // Capped results skip the integration divide.
            if (integration != IntMethod.None && _x < 1842000000)
                _x /= integration == IntMethod.Single ? 10 : 100; 
            else if (_x >= 1842000000)
                _x = 1842000000;

            return (float)_x;
        }

        /// <summary>
        /// A level in m/s² (or its integrated form) in the given units. The linear units scale it;
        /// dB takes 20·log10 against the reference, which each integration lowers by 10^-3 (and
        /// 10^-6 for a double one), as GetA8Value does. A level of 0 or below gives the reference.
        /// </summary>
        public static double FromMps2(double value, HvmUnits units, ReferenceLevel reference, IntMethod integration)
        {
            switch (units)
            {
                case HvmUnits.M_PerSecSq:
                    return value;
                case HvmUnits.Cm_PerSecSq:
                    return value * 100;
                case HvmUnits.Ft_PerSecSq:
                    return value * 3.28084;
                case HvmUnits.Inch_PerSecSq:
                    return value * 39.3701;
                case HvmUnits.g:
                    return value / 9.80665;
            }

            double aref = GetDbReference(reference, integration);
            if (value <= 0.0)
            {
                return 20.0 * Math.Log10(aref);
            }
            double level = Math.Log10(value) - Math.Log10(aref);
            // Near-zero results are snapped to exactly 0 dB.
            if (Math.Abs(level) < 2e-9)
            {
                level = 0.0;
            }
            return 20.0 * level;
        }

        /// <summary>
        /// The reverse of FromMps2: a level in the given units back in m/s².
        /// </summary>
        public static double ToMps2(double value, HvmUnits units, ReferenceLevel reference, IntMethod integration)
        {
            switch (units)
            {
                case HvmUnits.M_PerSecSq:
                    return value;
                case HvmUnits.Cm_PerSecSq:
                    return value / 100;
                case HvmUnits.Ft_PerSecSq:
                    return value / 3.28084;
                case HvmUnits.Inch_PerSecSq:
                    return value / 39.3701;
                case HvmUnits.g:
                    return value * 9.80665;
            }
            return GetDbReference(reference, integration) * Math.Pow(10, value / 20.0);
        }

        private static double GetDbReference(ReferenceLevel reference, IntMethod integration)
        {
            double aref = (reference == ReferenceLevel.R10e_6) ? Math.Pow(10, -6) : Math.Pow(10, -5);
            if (integration != IntMethod.None)
            {
                aref *= (integration == IntMethod.Single) ? Math.Pow(10, -3) : Math.Pow(10, -6);
            }
            return aref;
        }
    }
}
