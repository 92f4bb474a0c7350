using System;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// An FFT spectrum: its head and its levels.
    /// </summary>
    [Serializable]
    public struct FftRecord_t
    {
        public FftInfo_t stInfo;
        public FftLevels_t stLevels;
    }
}
