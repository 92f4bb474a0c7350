using System.Collections.Generic;
using System.Linq;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.UnmanagedUtils;

namespace BrireTo.SDK.Windows
{
    public partial class TonalityUtility
    {
        /// <summary>
        /// Finds the tones of one FFT spectrum of the record by the record's tonality standard,
        /// keeps them on the spectrum and puts them in result under key.
        /// </summary>
        private void FftToToneInfo(SlmRecord rec, MeasureFft fft, int key, IDictionary<int, IList<ToneInfo>> result, bool isOverall)
        {
            FftRecord_t data = fft.Fft;
            float[] levels = data.stLevels.levelAvg?.Select(v => SlmConvert.ToDecibels(v)).ToArray();
            uint numLines = data.stInfo.numLines > 0 ? data.stInfo.numLines : (uint)rec.GetFftNumLines();
            float lineSpacing = numLines > 0 ? data.stInfo.frequencySpan / numLines : 0f;

            // The spectra of an SLM record are in Hz, so the horizontal units are 0.
            IList<ToneInfo> list;
            if (rec.FftTonality == FftTonalityStandard.Tone1996_2)
            {
                list = Tone1996ListToToneInfoList(Tonality.GetTones1996_2(levels, lineSpacing), 0, isOverall);
            }
            else
            {
                list = Tone20065ListToToneInfoList(Tonality.GetTones20065(levels, lineSpacing, rec.GetFftWindowCorrection()), 0, isOverall);
            }

            fft.ToneInfo = list;
            result[key] = list;
        }
    }
}
