using System;
using BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// An RT60 result: the average (stAvg) or one decay (stSpl), as recType says.
    /// </summary>
    [Serializable]
    public struct Rt60Record_t
    {
        public MeasureSubType recType;
        public Rt60Average_t stAvg;
        public Rt60Sample_t stSpl;

        public static Rt60Record_t Create()
        {
            return new Rt60Record_t
            {
                stAvg = new Rt60Average_t { stSam = Rt60Metrics_t.Create(), decaysPerPosition = new int[SlmConstants.MaxDecaysPerPosition] },
                stSpl = new Rt60Sample_t { stSam = Rt60Metrics_t.Create(), stLim = new Rt60DataLimits_t[GalneRo.ThirdOctaveBins] }
            };
        }
    }
}
