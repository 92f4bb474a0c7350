using System;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// Decay times of one band, in samples: the time to fall 60 dB at the slope of the first 10 dB
    /// (EDT), of the T20 range and of the T30 range.
    /// </summary>
    [Serializable]
    public struct DataLimitsEDT_t
    {
        public float edt;
        public float t20;
        public float t30;
    }
}
