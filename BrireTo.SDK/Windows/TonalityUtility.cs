/*
 * Produces one tone list per spectrum of a sound-level record. It either reuses tone results
 * already stored on the record's overall spectrum and history entries, or recomputes them with the
 * routine for the record's tonality standard. Lists are gathered in a sorted dictionary keyed 0
 * for the overall spectrum and i + 1 for history entry i, so the returned list puts the overall
 * entry first and the history entries in index order. Raw tones of either standard are mapped into
 * ToneInfo, and frequency-axis values can be multiplied by 60. Exceptions during recomputation are
 * returned in the tuple rather than thrown.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.UnmanagedUtils;

namespace BrireTo.SDK.Windows
{
    [ComVisible(false)]
    public partial class TonalityUtility
    {
        /// <summary>
        /// Takes the seek delta and regression range from the record's own settings and forwards
        /// them to the full overload.
        /// </summary>
        public (Exception exception, IList<IList<ToneInfo>> toneInfo) GetTonalityData(SlmRecord rec, bool forceUpdate = false)
        {
            float toneSeekDelta = rec.GetFftToneSeekDelta();
            float range = rec.GetFftRegressionRange();

            return GetTonalityData(rec, toneSeekDelta, range, forceUpdate);
        }

        /// <summary>
        /// A null record gives a null exception and an empty list. When cached tones exist and
        /// forceUpdate is false, those tones are reused and the two float arguments have no effect.
        /// </summary>
        public (Exception exception, IList<IList<ToneInfo>> toneInfo) GetTonalityData(SlmRecord rec, float toneSeekDelta, float range, bool forceUpdate = false)
        {
            Exception exception = null;
            Console.WriteLine($"{DateTime.Now.ToString("HH:mm:ss.FFF")} - Getting Tonality");
            // Sorting by key makes Values come out in spectrum order, whatever order the entries
            // were inserted in.
            IDictionary<int, IList<ToneInfo>> result = new SortedDictionary<int, IList<ToneInfo>>();
            if (rec != null)
            {
                if (rec.FftOverall.ToneInfo == null || forceUpdate)
                {
                    int numHist = rec.FftHistory.Count;
                    uint numLines = (uint)rec.GetFftNumLines() + 1;
                    try
                    {
                        if (numLines > 0)
                        {
                            if (rec.FftTonality == FftTonalityStandard.Tone1996_2)
                            {
                                GetTones1996_2(rec, toneSeekDelta, range, result, numHist);
                            }
                            else//Tone20065
                            {
                                GetTones20065(rec, toneSeekDelta, range, result, numHist);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Lists added to result before the failure are still returned alongside
                        // the exception.
                        exception = e;
                    }
                }
                else
                {
                    // Each history list takes the next key from result.Count, so three history
                    // entries get keys 1, 2 and 3.
                    result.Add(0, rec.FftOverall.ToneInfo);
                    foreach (var list in rec.FftHistory.Select(h => h.ToneInfo))
                    {
                        result.Add(result.Count, list);
                    }
                }
            }
            Console.WriteLine($"{DateTime.Now.ToString("HH:mm:ss.FFF")} - Got Tonality");
            return (exception, result.Values.ToList());
        }


        #region GetTones methods
        /// <summary>
        /// Tonality.Init1996_2 is called with the record's window correction and both parameters
        /// before any spectrum is converted.
        /// </summary>
        private void GetTones1996_2(SlmRecord rec, float toneSeekDelta, float range, IDictionary<int, IList<ToneInfo>> result, int numHist)
        {
            Tonality.Init1996_2(rec.GetFftWindowCorrection(), toneSeekDelta, range);

            FftToToneInfo(rec, rec.FftOverall, 0, result, true);

            for (int i = 0; i < numHist; ++i)
            {
                FftToToneInfo(rec, rec.FftHistory[i], i + 1, result, false);
            }
        }

        private void GetTones20065(SlmRecord rec, float toneSeekDelta, float range, IDictionary<int, IList<ToneInfo>> result, int numHist)
        {
            FftToToneInfo(rec, rec.FftOverall, 0, result, true);

            for (int i = 0; i < numHist; ++i)
            {
                FftToToneInfo(rec, rec.FftHistory[i], i + 1, result, false);
            }
        }

        private IList<ToneInfo> Tone1996ListToToneInfoList(IList<Tone1996_2> tones, int fftHorizontalUnits, bool isOverall)
        {
            IList<ToneInfo> list = new List<ToneInfo>(tones.Count);

            // Any positive fftHorizontalUnits selects the ×60 scaling. ToneNum is read from
            // list.Count before each add, so tones are numbered 0, 1, 2 in input order.
            bool cpm = fftHorizontalUnits > 0;
            foreach (Tone1996_2 tone in tones)
            {
                ToneInfo info = Tone1996ToToneInfo(tone, list.Count, isOverall, cpm);
                list.Add(info);
            }
            return list;
        }

        private IList<ToneInfo> Tone20065ListToToneInfoList(IList<Tone20065> tones, int fftHorizontalUnits, bool isOverall)
        {
            IList<ToneInfo> list = new List<ToneInfo>(tones.Count);

            bool cpm = fftHorizontalUnits > 0;
            foreach (Tone20065 tone in tones)
            {
                ToneInfo info = Tone20065ToToneInfo(tone, list.Count, isOverall, cpm);
                list.Add(info);
            }
            return list;
        }

        /// <summary>
        /// Only frequency-axis fields are scaled: frequency, critical bandwidth, the regression
        /// line ends and the critical band edges. For example, a ToneFreq of 50 becomes 3000 when
        /// cpm is set. Levels, Bw3dB, BwEff, slope and intercept are copied unchanged.
        /// </summary>
        private ToneInfo Tone1996ToToneInfo(Tone1996_2 tone, int count, bool isOverall, bool cpm = false)
        {
            int factor = cpm ? 60 : 1;
            return new ToneInfo()
            {
                ToneNum = count,
                ToneFreq = tone.ToneFreq * factor,
                /*Db*/
                ToneLevel = tone.ToneLevel,
                MaskingNoise = tone.MaskingNoise,
                CriticalBw = tone.CriticalBw * factor,
                Audibility = tone.Audibility,
                Adjustment = tone.Adjustment,
                Bw3dB = tone.Bw3db,
                BwEff = tone.BwEff,
                Is3dBBwOk = tone.b3DbBwOk,
                IsEffBwOk = tone.bEffBwOk,
                IsRegLineValid = tone.bRegLineValid,
                RegLineStart = tone.RegLineStart * factor,
                RegLineEnd = tone.RegLineEnd * factor,
                Slope = tone.Slope,
                Intercept = tone.Intercept,
                ToneIndex = tone.ToneIndex,
                CritBandStart = tone.CritBandStart * factor,
                CritBandEnd = tone.CritBandEnd * factor,
                IsOverall = isOverall
            };
        }

        private ToneInfo Tone20065ToToneInfo(Tone20065 tone, int count, bool isOverall, bool cpm = false)
        {
            // The factor of 60 applies to the tone frequency and the critical band and its edges.
            // The CbNoise bounds are copied without scaling.
            int factor = cpm ? 60 : 1;
            // CriticalBw is computed from the band edges and then scaled: Start 450 and End 550
            // give 100, or 6000 when cpm is set. The CbNoise bounds go into the RegLine fields.
            return new ToneInfo()
            {
                ToneNum = count,
                ToneFreq = tone.Frequency * factor,
                /*Db*/
                ToneLevel = tone.Level,
                Audibility = tone.Audibility,
                Uncertainty = tone.Uncertainty,
                MaskingNoise = tone.MaskingNoise,
                CriticalBw = (tone.CB.End - tone.CB.Start) * factor,
                CritBandStart = tone.CB.Start * factor,
                CritBandEnd = tone.CB.End * factor,
                RegLineStart = tone.CbNoise.Start,
                RegLineEnd = tone.CbNoise.End,
                Consolidated = tone.Consolidated,
                LevelCB = tone.LevelCB,
                IsOverall = isOverall

            };
        }
        #endregion
    }
}
