/*
 * Holds one tone as settable properties whose names follow both Tone1996_2 (bandwidth checks,
 * regression line, adjustment) and Tone20065 (Uncertainty, Consolidated, LevelCB), so tones of
 * either standard fit one type.
 */
namespace BrireTo.UnmanagedUtils
{
    /// <summary>
    /// A tone of an FFT spectrum as shown to the user, from either tonality standard.
    /// </summary>
    public class ToneInfo
    {
        public int ToneNum { get; set; }
        public float ToneFreq { get; set; }
        public float ToneLevel { get; set; }
        public float MaskingNoise { get; set; }
        public float CriticalBw { get; set; }
        public float Audibility { get; set; }
        public float Adjustment { get; set; }
        /// <summary>
        /// In the ISO/PAS 20065 path of Tonality this is 1.645 times the noise lines' standard
        /// deviation over the square root of their count, e.g. sd 2 dB over 16 lines gives 0.82 dB.
        /// </summary>
        public float Uncertainty { get; set; }
        public float Bw3dB { get; set; }
        public float BwEff { get; set; }
        public bool Is3dBBwOk { get; set; }
        public bool IsEffBwOk { get; set; }
        public bool IsRegLineValid { get; set; }
        public float RegLineStart { get; set; }
        public float RegLineEnd { get; set; }
        public float Slope { get; set; }
        public float Intercept { get; set; }
        public int ToneIndex { get; set; }
        public float CritBandStart { get; set; }
        public float CritBandEnd { get; set; }
        public bool Consolidated { get; set; }
        public float LevelCB { get; set; }
        public bool IsOverall { get; set; }
    }
}
