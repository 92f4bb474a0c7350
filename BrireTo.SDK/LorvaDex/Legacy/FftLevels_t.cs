using System;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// Average and maximum level of each FFT line.
    /// </summary>
    [Serializable]
    public struct FftLevels_t
    {
        public float[] levelAvg;
        public float[] levelMax;
    }
}
