using System.Collections.Generic;
using BrireTo.UnmanagedUtils;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// An FFT spectrum of an SLM record with its settings.
    /// </summary>
    public class MeasureFft
    {
        public FftRecord_t Fft { get; set; }
        public FftFrequencySpan FrequencySpan { get; set; }
        public FftLines NumLines { get; set; }
        public FftWindow Window { get; set; }
        public FftTriggerInfo_t TriggerInfo { get; set; }
        /// <summary>
        /// The tones found in this spectrum, null until the tonality is worked out.
        /// </summary>
        public IList<ToneInfo> ToneInfo { get; set; }

        /// <summary>
        /// Sizes the average and maximum level arrays for size lines.
        /// </summary>
        public void InitLevelArrays(uint size)
        {
            FftRecord_t fft = Fft;
            fft.stLevels.levelAvg = new float[size];
            fft.stLevels.levelMax = new float[size];
            Fft = fft;
        }
    }
}
