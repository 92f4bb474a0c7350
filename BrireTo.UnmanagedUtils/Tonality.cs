using System;
using System.Collections.Generic;
using System.Linq;

namespace BrireTo.UnmanagedUtils
{
    /// <summary>
    /// Finds the tones of an FFT spectrum by ISO 1996-2 Annex C or ISO/PAS 20065. The spectra are
    /// levels in dB per line, line i lying at i times the line spacing (line 0 is DC).
    /// </summary>
    public static class Tonality
    {
        /// <summary>
        /// Lines more than this above the mean noise level are tone lines by ISO/PAS 20065.
        /// </summary>
        private const float ToneCriterion20065 = 6f;

        /// <summary>
        /// Coverage factor of a 90 % two-sided interval.
        /// </summary>
        private const float Coverage90 = 1.645f;

        private const int MaxIterations = 20;

        private static float _windowCorrection = 1.5f;
        private static float _toneSeekDelta = 1f;
        private static float _regressionRange = 0.75f;

        /// <summary>
        /// Sets the settings of the next ISO 1996-2 extractions: the window's noise bandwidth factor
        /// (1.5 for Hanning), the tone seek criterion in dB (how far a tone line stands above the
        /// noise regression line) and the regression range as a multiple of the critical bandwidth
        /// on each side of the tone.
        /// </summary>
        public static void Init1996_2(float windowCorrection, float toneSeekDelta, float range)
        {
            _windowCorrection = windowCorrection;
            _toneSeekDelta = toneSeekDelta;
            _regressionRange = range;
        }

        /// <summary>
        /// The tones of a spectrum by ISO 1996-2 Annex C, in order of frequency. The masking noise
        /// is the linear regression of the noise lines around the tone, taken over the critical
        /// band; the tone level is the energy sum of the tones in the critical band.
        /// </summary>
        public static IList<Tone1996_2> GetTones1996_2(float[] levels, float lineSpacing)
        {
            List<Tone1996_2> tones = new List<Tone1996_2>();
            if (levels == null || levels.Length < 3 || !(lineSpacing > 0))
            {
                return tones;
            }

            float bwEff = lineSpacing * _windowCorrection;
            foreach (int k in LocalMaxima(levels))
            {
                float fc = k * lineSpacing;
                float cbw = fc <= 500f ? 100f : 0.2f * fc;
                int lo = Math.Max(1, (int)Math.Ceiling((fc - _regressionRange * cbw) / lineSpacing));
                int hi = Math.Min(levels.Length - 1, (int)Math.Floor((fc + _regressionRange * cbw) / lineSpacing));

                // Fit the noise line, dropping the lines that stand above it by more than the
                // tone seek criterion, until none is dropped.
                List<int> noise = Enumerable.Range(lo, Math.Max(0, hi - lo + 1)).ToList();
                double slope = 0, intercept = 0;
                for (int it = 0; it < MaxIterations && noise.Count >= 2; it++)
                {
                    Regression(noise, levels, lineSpacing, out slope, out intercept);
                    double s = slope, c = intercept;
                    int removed = noise.RemoveAll(i => levels[i] - (s * i * lineSpacing + c) > _toneSeekDelta);
                    if (removed == 0)
                    {
                        break;
                    }
                }
                if (noise.Count < 2 || noise.Contains(k))
                {
                    continue;
                }
                Regression(noise, levels, lineSpacing, out slope, out intercept);

                int first, last;
                if (!ToneLines(levels, noise, k, lo, hi, out first, out last))
                {
                    continue;
                }

                int n3 = 0;
                for (int i = first; i <= last; i++)
                {
                    if (levels[i] >= levels[k] - 3f)
                    {
                        n3++;
                    }
                }

                double f1 = -cbw / 2.0 + Math.Sqrt(cbw * cbw + 4.0 * fc * fc) / 2.0;
                double noiseLine = slope * fc + intercept;
                tones.Add(new Tone1996_2()
                {
                    ToneFreq = fc,
                    ToneIndex = k,
                    ToneLevel = (float)(EnergySum(levels, first, last) - 10.0 * Math.Log10(_windowCorrection)),
                    MaskingNoise = (float)(noiseLine + 10.0 * Math.Log10(cbw / bwEff)),
                    CriticalBw = cbw,
                    CritBandStart = (float)f1,
                    CritBandEnd = (float)(f1 + cbw),
                    Bw3db = n3 * lineSpacing,
                    BwEff = bwEff,
                    b3DbBwOk = n3 * lineSpacing < 0.1f * cbw,
                    bEffBwOk = bwEff < 0.05f * cbw,
                    bRegLineValid = noise.Count >= 3,
                    RegLineStart = lo * lineSpacing,
                    RegLineEnd = hi * lineSpacing,
                    Slope = (float)slope,
                    Intercept = (float)intercept
                });
            }

            // Tones sharing a critical band count together.
            float[] single = tones.Select(t => t.ToneLevel).ToArray();
            foreach (Tone1996_2 tone in tones)
            {
                double sum = 0;
                for (int j = 0; j < tones.Count; j++)
                {
                    if (tones[j].ToneFreq >= tone.CritBandStart && tones[j].ToneFreq <= tone.CritBandEnd)
                    {
                        sum += Math.Pow(10.0, single[j] / 10.0);
                    }
                }
                tone.ToneLevel = (float)(10.0 * Math.Log10(sum));
                tone.Audibility = tone.ToneLevel - tone.MaskingNoise + MaskingIndex(tone.ToneFreq);
                tone.Adjustment = tone.Audibility > 10f ? 6f : tone.Audibility >= 4f ? tone.Audibility - 4f : 0f;
            }
            return tones;
        }

        /// <summary>
        /// The tones of a spectrum by ISO/PAS 20065, in order of frequency. The masking noise is the
        /// energy mean of the lines of the critical band that are not more than 6 dB above it;
        /// tones within the critical band of a stronger tone are summed into it.
        /// </summary>
        public static IList<Tone20065> GetTones20065(float[] levels, float lineSpacing, float windowCorrection)
        {
            List<Tone20065> tones = new List<Tone20065>();
            if (levels == null || levels.Length < 3 || !(lineSpacing > 0))
            {
                return tones;
            }

            float bwEff = lineSpacing * windowCorrection;
            double windowDb = 10.0 * Math.Log10(windowCorrection);
            foreach (int k in LocalMaxima(levels))
            {
                double f = k * lineSpacing;
                double cbw = 25.0 + 75.0 * Math.Pow(1.0 + 1.4 * Math.Pow(f / 1000.0, 2.0), 0.69);
                double f1 = -cbw / 2.0 + Math.Sqrt(cbw * cbw + 4.0 * f * f) / 2.0;
                int lo = Math.Max(1, (int)Math.Ceiling(f1 / lineSpacing));
                int hi = Math.Min(levels.Length - 1, (int)Math.Floor((f1 + cbw) / lineSpacing));

                List<int> noise = Enumerable.Range(lo, Math.Max(0, hi - lo + 1)).ToList();
                double ls = 0;
                for (int it = 0; it < MaxIterations && noise.Count >= 2; it++)
                {
                    ls = EnergyMean(levels, noise);
                    double limit = ls + ToneCriterion20065;
                    if (noise.RemoveAll(i => levels[i] > limit) == 0)
                    {
                        break;
                    }
                }
                if (noise.Count < 2 || noise.Contains(k))
                {
                    continue;
                }
                ls = EnergyMean(levels, noise);

                int first, last;
                if (!ToneLines(levels, noise, k, lo, hi, out first, out last))
                {
                    continue;
                }

                // Standard uncertainty of the mean noise level from the spread of its lines.
                double mean = noise.Average(i => (double)levels[i]);
                double sd = Math.Sqrt(noise.Sum(i => (levels[i] - mean) * (levels[i] - mean)) / (noise.Count - 1));

                tones.Add(new Tone20065()
                {
                    Frequency = (float)f,
                    Level = (float)(EnergySum(levels, first, last) - windowDb),
                    MaskingNoise = (float)(ls + 10.0 * Math.Log10(cbw / bwEff)),
                    Uncertainty = (float)(Coverage90 * sd / Math.Sqrt(noise.Count)),
                    LevelCB = (float)(EnergySum(levels, lo, hi) - windowDb),
                    CB = new FrequencyRange((float)f1, (float)(f1 + cbw)),
                    CbNoise = new FrequencyRange(noise.Min() * lineSpacing, noise.Max() * lineSpacing)
                });
            }

            // The strongest tone of a critical band takes in the others of that band.
            HashSet<Tone20065> absorbed = new HashSet<Tone20065>();
            foreach (Tone20065 tone in tones.OrderByDescending(t => t.Level).ToList())
            {
                if (absorbed.Contains(tone))
                {
                    continue;
                }
                double sum = Math.Pow(10.0, tone.Level / 10.0);
                foreach (Tone20065 other in tones)
                {
                    if (other != tone && !absorbed.Contains(other) && other.Frequency >= tone.CB.Start && other.Frequency <= tone.CB.End)
                    {
                        sum += Math.Pow(10.0, other.Level / 10.0);
                        absorbed.Add(other);
                        tone.Consolidated = true;
                    }
                }
                tone.Level = (float)(10.0 * Math.Log10(sum));
                tone.Audibility = tone.Level - tone.MaskingNoise + MaskingIndex(tone.Frequency);
            }
            tones.RemoveAll(absorbed.Contains);
            return tones;
        }

        /// <summary>
        /// 2 + lg(1 + (f / 502) ^ 2.5): the negated masking index of both standards.
        /// </summary>
        private static float MaskingIndex(float f)
        {
            return (float)(2.0 + Math.Log10(1.0 + Math.Pow(f / 502.0, 2.5)));
        }

        /// <summary>
        /// Lines above the line before them and not below the line after them.
        /// </summary>
        private static IEnumerable<int> LocalMaxima(float[] levels)
        {
            for (int i = 1; i < levels.Length - 1; i++)
            {
                if (levels[i] > levels[i - 1] && levels[i] >= levels[i + 1])
                {
                    yield return i;
                }
            }
        }

        /// <summary>
        /// The run of non-noise lines around k within lo..hi; false when k is not its highest line,
        /// so each tone is taken once, at its peak.
        /// </summary>
        private static bool ToneLines(float[] levels, List<int> noise, int k, int lo, int hi, out int first, out int last)
        {
            HashSet<int> noiseSet = new HashSet<int>(noise);
            first = k;
            last = k;
            while (first - 1 >= lo && !noiseSet.Contains(first - 1))
            {
                first--;
            }
            while (last + 1 <= hi && !noiseSet.Contains(last + 1))
            {
                last++;
            }
            for (int i = first; i <= last; i++)
            {
                if (levels[i] > levels[k] || (i < k && levels[i] == levels[k]))
                {
                    return false;
                }
            }
            return true;
        }

        private static void Regression(List<int> lines, float[] levels, float lineSpacing, out double slope, out double intercept)
        {
            double mf = lines.Average(i => (double)i * lineSpacing);
            double ml = lines.Average(i => (double)levels[i]);
            double sff = lines.Sum(i => (i * lineSpacing - mf) * (i * lineSpacing - mf));
            double sfl = lines.Sum(i => (i * lineSpacing - mf) * (levels[i] - ml));
            slope = sff > 0 ? sfl / sff : 0;
            intercept = ml - slope * mf;
        }

        private static double EnergySum(float[] levels, int first, int last)
        {
            double sum = 0;
            for (int i = first; i <= last; i++)
            {
                sum += Math.Pow(10.0, levels[i] / 10.0);
            }
            return 10.0 * Math.Log10(sum);
        }

        private static double EnergyMean(float[] levels, List<int> lines)
        {
            return 10.0 * Math.Log10(lines.Average(i => Math.Pow(10.0, levels[i] / 10.0)));
        }
    }
}
