using System;
using System.Linq;
using BrireTo.SDK.LorvaDex.Base;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.MetaData;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    public partial class SlmRecord : LDRecordBase<MetaDataRecord>, ISlmRecord
    {
        public RmsWeightId GetRmsWeightId(WeightingNdx index)
        {
            return (RmsWeightId)Enum.Parse(typeof(RmsWeightId), index.ToString());
        }

        public PeakWeightId GetPeakWeightId(WeightingNdx index)
        {
            return (PeakWeightId)Enum.Parse(typeof(PeakWeightId), index.ToString());
        }

        public DetectorId GetDetectorId(DetectorNdx index)
        {
            return (DetectorId)Enum.Parse(typeof(DetectorId), index.ToString());
        }

        public bool Is831C()
        {
            return MeterType == MeterType.M831C;
        }

        /// <summary>
        /// Ln of percentile LnValues[lnIndex]: the level exceeded that percent of the time. legacy
        /// reads the table of LnInfo, otherwise the table of LnStats with the bins of LnStatConfig.
        /// GalneRo.InvalidVal when the table is empty.
        /// </summary>
        public float GetLn(int lnIndex, bool legacy = false)
        {
            if (legacy)
            {
                int binsPerdB = LnInfo.version == 2 ? SlmConstants.LnBinsPerdB : 1;
                return GetLnFromTable(LnInfo.lnTable, LnValues[lnIndex], LnInfo.baseDB, binsPerdB);
            }

            LnStatConfig config = LnStatConfig ?? new LnStatConfig(SlmConstants.LnBinsPerdB, SlmConstants.LnLowerdB, SlmConstants.LnUpperdB);
            int[] bins = LnStats.lnTable.bins;
            if (bins != null && LnStats.numBins + 1 < bins.Length)
            {
                bins = bins.Take(LnStats.numBins + 1).ToArray();
            }
            return GetLnFromTable(bins, LnValues[lnIndex], config.LowerdB, config.BinsPerdB);
        }

        /// <summary>
        /// Walks the bins down from the top until percent of all counts is reached, and returns
        /// the lower level of that bin. Bin 0 holds the levels under lowerdB.
        /// </summary>
        private static float GetLnFromTable(int[] bins, float percent, float lowerdB, int binsPerdB)
        {
            long total = bins?.Sum(b => (long)Math.Max(b, 0)) ?? 0;
            if (total == 0)
            {
                return GalneRo.InvalidVal;
            }

            double target = total * percent / 100.0;
            long count = 0;
            for (int bin = bins.Length - 1; bin > 0; bin--)
            {
                count += Math.Max(bins[bin], 0);
                if (count >= target)
                {
                    return lowerdB + (float)(bin - 1) / binsPerdB;
                }
            }
            return lowerdB - 1f / binsPerdB;
        }

        /// <summary>
        /// Lists the calibrations of CalHistory that were made.
        /// </summary>
        public void InitCalHistoryData()
        {
            CalHistoryData.Clear();
            if (CalHistory.entries != null)
            {
                CalHistoryData.AddRange(CalHistory.entries.Where(c => c.calibrationDate != 0).OrderBy(c => c.calibrationDate));
            }
        }

        /// <summary>
        /// Fits lines to a band's decay curve (dB per sample): T20 from the start point to the
        /// -20 dB point, T30 to the -30 dB point, and the early decay over the first 10 dB. The
        /// decay times are the samples to fall 60 dB at those slopes. A range with fewer than two
        /// samples inside the curve gives no line.
        /// </summary>
        public void rt60_calc_slopes(float[] decay, Rt60DataLimits_t limits, ref DataLimitsEDT_t result, int method, ref Rt60Data_t rt)
        {
            if (decay == null)
            {
                return;
            }

            if (FitLine(decay, limits.startPoint, limits.twentydBPoint, out float slope, out float intercept))
            {
                rt.slopeT20 = slope;
                rt.interceptT20 = intercept;
                result.t20 = DecayTime(slope);
            }

            if (FitLine(decay, limits.startPoint, limits.thirtydBPoint, out slope, out intercept))
            {
                rt.slopeT30 = slope;
                rt.interceptT30 = intercept;
                result.t30 = DecayTime(slope);
            }

            if (limits.startPoint >= 0 && limits.startPoint < decay.Length)
            {
                int edtEnd = limits.startPoint;
                while (edtEnd + 1 < decay.Length && edtEnd < limits.stopPoint && decay[limits.startPoint] - decay[edtEnd] < 10f)
                {
                    edtEnd++;
                }
                if (FitLine(decay, limits.startPoint, edtEnd, out slope, out intercept))
                {
                    result.edt = DecayTime(slope);
                }
            }
        }

        private static float DecayTime(float slope)
        {
            return slope < 0 ? -60f / slope : 0f;
        }

        private static bool FitLine(float[] y, int from, int to, out float slope, out float intercept)
        {
            slope = 0;
            intercept = 0;
            if (from < 0 || to >= y.Length || to - from < 1)
            {
                return false;
            }

            int n = to - from + 1;
            double sx = 0, sy = 0, sxx = 0, sxy = 0;
            for (int x = from; x <= to; x++)
            {
                sx += x;
                sy += y[x];
                sxx += (double)x * x;
                sxy += x * (double)y[x];
            }
            double den = n * sxx - sx * sx;
            slope = (float)((n * sxy - sx * sy) / den);
            intercept = (float)((sy - slope * sx) / n);
            return true;
        }

        /// <summary>
        /// Marks each decay named in the metadata's Rt60 decays as included in the average or not.
        /// </summary>
        public void UpdateDecaysWithMetaData()
        {
            foreach (Rt60DecayInfo decay in MetaRec.Rt60DecayBlock.Decays)
            {
                EventInfo sample = Events.FirstOrDefault(e => e.T2.SubType == MeasureSubType.Sample && e.Id == decay.WhichDecay);
                if (sample != null)
                {
                    sample.T2.IncludeInAvg = !decay.Excluded;
                }
            }
        }

        /// <summary>
        /// Recomputes the average T20, T30 and EDT of each band of rec (P1.Rx.T2) from its decays
        /// that are included in the average, at position posIndex or at all positions for a
        /// negative posIndex. Bands without a value in any included decay are left as they are.
        /// </summary>
        public void Rt60CalcData(SlmRecord rec, int posIndex)
        {
            var decays = rec.Events.Where(e => e.T2.SubType == MeasureSubType.Sample && e.T2.IncludeInAvg && (posIndex < 0 || e.T2.Position == posIndex)).ToList();
            Rt60Record_t average = rec.P1.Rx.T2.Rt60;

            foreach (int row in new[] { Rt60Metrics_t.T20Row, Rt60Metrics_t.T30Row, Rt60Metrics_t.EdtRow })
            {
                for (int band = 0; band < GalneRo.ThirdOctaveBins; band++)
                {
                    var values = decays.Select(d => d.T2.Rt60.stSpl.stSam.data[row].sample[band]).Where(v => v > 0).ToList();
                    if (values.Count > 0)
                    {
                        average.stAvg.stSam.data[row].sample[band] = values.Average();
                    }
                }
            }

            rec.P1.Rx.T2.AverageCount = decays.Count;
            rec.P1.Rx.T2.Rt60 = average;
        }
    }
}
