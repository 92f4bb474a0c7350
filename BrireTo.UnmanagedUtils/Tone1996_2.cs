namespace BrireTo.UnmanagedUtils
{
    /// <summary>
    /// A tone found by ISO 1996-2 Annex C. Frequencies and widths are in Hz, levels in dB.
    /// </summary>
    public class Tone1996_2
    {
        public float ToneFreq;
        /// <summary>
        /// Energy sum of the tones in the critical band, corrected for the window.
        /// </summary>
        public float ToneLevel;
        /// <summary>
        /// Level of the regression line noise over the critical band.
        /// </summary>
        public float MaskingNoise;
        public float CriticalBw;
        public float CritBandStart;
        public float CritBandEnd;
        /// <summary>
        /// Lpt - Lpn + 2 + lg(1 + (fc / 502) ^ 2.5).
        /// </summary>
        public float Audibility;
        /// <summary>
        /// Kt: 6 dB above an audibility of 10 dB, audibility - 4 dB from 4 dB and 0 below.
        /// </summary>
        public float Adjustment;
        public float Bw3db;
        /// <summary>
        /// Line spacing times the window's noise bandwidth factor.
        /// </summary>
        public float BwEff;
        /// <summary>
        /// The 3 dB bandwidth of the tone is under 10 % of the critical bandwidth.
        /// </summary>
        public bool b3DbBwOk;
        /// <summary>
        /// The effective bandwidth is under 5 % of the critical bandwidth.
        /// </summary>
        public bool bEffBwOk;
        /// <summary>
        /// The regression line rests on at least three noise lines.
        /// </summary>
        public bool bRegLineValid;
        public float RegLineStart;
        public float RegLineEnd;
        /// <summary>
        /// Slope (dB per Hz) and intercept (dB at 0 Hz) of the noise regression line.
        /// </summary>
        public float Slope;
        public float Intercept;
        /// <summary>
        /// Line index of the tone's peak.
        /// </summary>
        public int ToneIndex;
    }
}
