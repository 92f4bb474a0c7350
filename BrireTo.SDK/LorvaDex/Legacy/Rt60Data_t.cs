using System;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// Regression lines of a decay (level in dB against the sample index).
    /// </summary>
    [Serializable]
    public struct Rt60Data_t
    {
        public float slopeT20;
        public float interceptT20;
        public float slopeT30;
        public float interceptT30;
    }
}
