using System;
using BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// RT60 results per 1/3 octave band, one row each: 1 Leq, 2 Lmax, 3 Lbk, 4 T20, 7 NL T20, 8 and 14
    /// Cu, 9 SD T20, 10 T30, 13 NL T30, 15 SD T30, 16 EDT (SlmBlockParser.ProcessBlockRaT2).
    /// </summary>
    [Serializable]
    public struct Rt60Metrics_t
    {
        public const int NumRows = 17;
        public const int T20Row = 4;
        public const int T30Row = 10;
        public const int EdtRow = 16;

        public Rt60Samples_t[] data;

        public static Rt60Metrics_t Create()
        {
            var metrics = new Rt60Metrics_t { data = new Rt60Samples_t[NumRows] };
            for (int i = 0; i < NumRows; i++)
            {
                metrics.data[i].sample = new float[GalneRo.ThirdOctaveBins];
            }
            return metrics;
        }
    }
}
