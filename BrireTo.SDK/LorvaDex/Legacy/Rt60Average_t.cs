using System;
using BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// The RT60 average: results per band and the number of decays at each position.
    /// </summary>
    [Serializable]
    public struct Rt60Average_t
    {
        public Rt60Metrics_t stSam;
        public int[] decaysPerPosition;
    }
}
