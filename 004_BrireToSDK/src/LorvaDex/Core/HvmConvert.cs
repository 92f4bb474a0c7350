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
    }
}
