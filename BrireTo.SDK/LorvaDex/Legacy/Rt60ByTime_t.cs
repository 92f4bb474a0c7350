using System;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// A decay by time: the samples of each band and the limits of each band.
    /// </summary>
    [Serializable]
    public struct Rt60ByTime_t
    {
        public Rt60Samples_t[] freq;
        public Rt60DataLimits_t[] stLim;
    }
}
