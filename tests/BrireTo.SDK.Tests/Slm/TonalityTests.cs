/*
 * Builds synthetic FFT spectra, wraps them in an SlmRecord with a chosen tonality standard and
 * checks what TonalityUtility.GetTonalityData reports. Spectrum makes the levels, and Record puts
 * one spectrum in FftOverall and any others in FftHistory. The utility returns an error, which is
 * null on success, plus one tone list per spectrum with the overall list first. The expected
 * values are worked out in the tests from the same dB arithmetic, so changing the spectrum shape
 * or the line spacing changes them.
 */
using System;
using System.Linq;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.Windows;
using BrireTo.UnmanagedUtils;
using Xunit;

namespace BrireTo.SDK.Tests.Slm
{
    public class TonalityTests
    {
        private const int Lines = 1000;
        private const float Span = 5000f; // 5 Hz per line, Hanning: 7.5 Hz effective bandwidth

        /// <summary>
        /// 40 dB per line, with ripple dB of ripple, and a Hanning-windowed tone of toneDb at each
        /// given line (the two lines beside it 6 dB lower).
        /// </summary>
        private static MeasureFft Spectrum(float ripple, float toneDb, params int[] toneLines)
        {
            float[] db = Enumerable.Range(0, Lines + 1).Select(i => 40f + ripple * (float)Math.Sin(i * 1.3)).ToArray();
            foreach (int k in toneLines)
            {
                db[k] = toneDb;
                // 10·log10(0.25) is about −6.02 dB; k must lie between 1 and Lines − 1 or a
                // neighbour falls outside the array.
                db[k - 1] = db[k + 1] = toneDb + 10f * (float)Math.Log10(0.25);
            }
            var fft = new MeasureFft();
            fft.InitLevelArrays(Lines + 1);
            FftRecord_t data = fft.Fft;
            data.stInfo = new FftInfo_t { arrSize = Lines + 1, numLines = Lines, frequencySpan = Span };
            for (int i = 0; i <= Lines; i++)
            {
                // Levels are stored as power, not dB: 40 dB becomes 10^4.
                data.stLevels.levelAvg[i] = (float)Math.Pow(10, db[i] / 10);
            }
            fft.Fft = data;
            return fft;
        }

        private static SlmRecord Record(FftTonalityStandard standard, MeasureFft overall, params MeasureFft[] history)
        {
            var rec = new SlmRecord { FftTonality = standard };
            rec.FftOverall.Fft = overall.Fft;
            rec.FftHistory.AddRange(history);
            return rec;
        }

        /// <summary>
        /// At 1000 Hz, (1000/502)^2.5 ≈ 5.60 and log10(6.60) ≈ 0.82, so the index is about 2.82 dB.
        /// </summary>
        private static double MaskingIndex(double f) => 2 + Math.Log10(1 + Math.Pow(f / 502, 2.5));

        [Theory]
        [InlineData(70f, 6f)]
        [InlineData(60f, 4.56f)]
        public void PureToneOverFlatNoiseBy1996_2(float toneDb, float adjustment)
        {
            var (error, tones) = new TonalityUtility().GetTonalityData(Record(FftTonalityStandard.Tone1996_2, Spectrum(0, toneDb, 200)));

            Assert.Null(error);
            ToneInfo tone = Assert.Single(Assert.Single(tones));
            Assert.Equal(1000f, tone.ToneFreq);
            Assert.Equal(toneDb, tone.ToneLevel, 2);                       // 1.5 x line energy less the Hanning 1.76 dB
            Assert.Equal(40 + 10 * Math.Log10(200 / 7.5), tone.MaskingNoise, 2); // critical band 200 Hz at 1 kHz
            // For a 70 dB tone the masking noise is 40 + 10·log10(26.67) ≈ 54.26, so the
            // audibility is about 70 − 54.26 + 2.82 = 18.56 dB.
            Assert.Equal(toneDb - tone.MaskingNoise + MaskingIndex(1000), tone.Audibility, 2);
            Assert.True(tone.Audibility > 0);
            // At 60 dB the audibility is about 8.56 and the expected adjustment is 4.56, which is
            // 4 dB lower; at 70 dB, with an audibility of 18.56, it is 6.
            Assert.Equal(adjustment, tone.Adjustment, 1);
            Assert.True(tone.Is3dBBwOk && tone.IsEffBwOk && tone.IsRegLineValid);
            Assert.Equal(0f, tone.Slope, 3);
        }

        [Fact]
        public void PureToneOverFlatNoiseBy20065()
        {
            var (error, tones) = new TonalityUtility().GetTonalityData(Record(0, Spectrum(0, 70f, 200)));

            Assert.Null(error);
            ToneInfo tone = Assert.Single(Assert.Single(tones));
            // At 1 kHz, 2.4^0.69 ≈ 1.83, so the critical band is 25 + 75·1.83 ≈ 162 Hz and the
            // masking noise is about 40 + 10·log10(21.6) ≈ 53.35 dB.
            double cbw = 25 + 75 * Math.Pow(1 + 1.4, 0.69);
            Assert.Equal(1000f, tone.ToneFreq);
            Assert.Equal(70f, tone.ToneLevel, 2);
            Assert.Equal(cbw, tone.CriticalBw, 2);
            Assert.Equal(40 + 10 * Math.Log10(cbw / 7.5), tone.MaskingNoise, 2);
            Assert.Equal(70 - tone.MaskingNoise + MaskingIndex(1000), tone.Audibility, 2);
            Assert.True(tone.Audibility > 0);
            Assert.False(tone.Consolidated);
        }

        [Theory]
        [InlineData(FftTonalityStandard.Tone1996_2)]
        [InlineData((FftTonalityStandard)0)]
        public void RipplingFlatNoiseHasNoTones(FftTonalityStandard standard)
        {
            // No tone lines are given, so toneDb goes unused; the ±0.4 dB ripple alone must not be
            // read as a tone.
            var (error, tones) = new TonalityUtility().GetTonalityData(Record(standard, Spectrum(0.4f, 0)));

            Assert.Null(error);
            Assert.Empty(Assert.Single(tones));
        }

        [Fact]
        public void OverallAndHistoryComeBackInKeyOrderAndAreKept()
        {
            SlmRecord rec = Record(FftTonalityStandard.Tone1996_2, Spectrum(0, 70f, 200), Spectrum(0, 70f, 100), Spectrum(0, 70f, 400));
            var utility = new TonalityUtility();

            var (error, tones) = utility.GetTonalityData(rec);

            Assert.Null(error);
            Assert.Equal(new[] { 1000f, 500f, 2000f }, tones.Select(t => Assert.Single(t).ToneFreq));
            Assert.Equal(new[] { true, false, false }, tones.Select(t => t[0].IsOverall));
            // The list for the second history entry is the same object that is stored on that
            // MeasureFft's ToneInfo.
            Assert.Same(tones[2], rec.FftHistory[1].ToneInfo);

            // The kept lists come back as they are until an update is forced.
            rec.FftTonality = 0;
            Assert.Same(tones[0], utility.GetTonalityData(rec).toneInfo[0]);
            Assert.NotSame(tones[0], utility.GetTonalityData(rec, true).toneInfo[0]);
        }

        [Fact]
        public void TonesInOneCriticalBandAddUp()
        {
            // 1000 Hz and 1040 Hz: one critical band of either standard.
            MeasureFft spectrum = Spectrum(0, 70f, 200, 208);

            var (_, by20065) = new TonalityUtility().GetTonalityData(Record(0, spectrum));
            var (_, by1996) = new TonalityUtility().GetTonalityData(Record(FftTonalityStandard.Tone1996_2, spectrum));

            ToneInfo tone = Assert.Single(by20065[0]);
            Assert.True(tone.Consolidated);
            // Two equal 70 dB tones add in power to 70 + 10·log10(2) ≈ 73.01 dB, reported as one
            // consolidated tone.
            Assert.Equal(73.01f, tone.ToneLevel, 1);
            // Under Tone1996_2 both tones stay listed, each carrying the summed level.
            Assert.Equal(new[] { 73.01f, 73.01f }, by1996[0].Select(t => (float)Math.Round(t.ToneLevel, 2)));
        }
    }
}
