using System;
using BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// An RT60 measurement (the average of a position, or one decay) with its decay by time.
    /// </summary>
    public class MeasureRt60
    {
        public int TotalCount { get; set; }
        public int AverageCount { get; set; }
        public int Positions { get; set; }
        public int Position { get; set; }
        public bool IncludeInAvg { get; set; }
        public MeasureSubType SubType { get; set; }

        /// <summary>
        /// Rt60Bandwidth as int; MaxBins follows it through SetMaxBins.
        /// </summary>
        public int Bandwidth { get; set; }
        public int MaxBins { get; private set; }

        public Rt60Record_t Rt60 { get; set; } = Rt60Record_t.Create();

        public int SampleCount { get; set; }
        public bool ByTimeAverageInitialized { get; private set; }
        public Rt60ByTime_t Rt60ByTime { get; set; }
        public Rt60CalcLines_t Rt60CalcLines { get; set; }

        /// <summary>
        /// Bands of the bandwidth: 1/3 octave, 1/1 octave, or none.
        /// </summary>
        public void SetMaxBins()
        {
            switch ((Rt60Bandwidth)Bandwidth)
            {
                case Rt60Bandwidth.ThirdOctave:
                    MaxBins = GalneRo.ThirdOctaveBins;
                    break;
                case Rt60Bandwidth.FullOctave:
                    MaxBins = GalneRo.FullOctaveBins;
                    break;
                default:
                    MaxBins = 0;
                    break;
            }
        }

        /// <summary>
        /// Sizes the decay by time and its lines for SampleCount samples in every band.
        /// </summary>
        public void InitByTimeAverage()
        {
            int samples = Math.Max(SampleCount, 0);
            var byTime = new Rt60ByTime_t { freq = new Rt60Samples_t[GalneRo.ThirdOctaveBins], stLim = new Rt60DataLimits_t[GalneRo.ThirdOctaveBins] };
            var lines = new Rt60CalcLines_t { schroederByFreq = new Rt60Samples_t[GalneRo.ThirdOctaveBins], regressionLineByFreq = new Rt60Samples_t[GalneRo.ThirdOctaveBins] };
            for (int band = 0; band < GalneRo.ThirdOctaveBins; band++)
            {
                byTime.freq[band].sample = new float[samples];
                lines.schroederByFreq[band].sample = new float[samples];
                lines.regressionLineByFreq[band].sample = new float[4];
            }
            Rt60ByTime = byTime;
            Rt60CalcLines = lines;
            ByTimeAverageInitialized = true;
        }
    }
}
