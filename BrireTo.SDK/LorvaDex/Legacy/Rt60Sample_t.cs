using System;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// One RT60 decay: results per band and the sample limits of each band.
    /// </summary>
    [Serializable]
    public struct Rt60Sample_t
    {
        public Rt60Metrics_t stSam;
        public Rt60DataLimits_t[] stLim;
    }
}
