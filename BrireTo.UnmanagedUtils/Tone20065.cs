namespace BrireTo.UnmanagedUtils
{
    /// <summary>
    /// A tone found by ISO/PAS 20065. Frequencies are in Hz, levels in dB.
    /// </summary>
    public class Tone20065
    {
        public float Frequency;
        /// <summary>
        /// Tone level L_T: energy sum of the tone lines (of all tones in the critical band when
        /// Consolidated), corrected for the window.
        /// </summary>
        public float Level;
        /// <summary>
        /// Masking noise L_G: mean noise line level plus 10 lg(critical bandwidth / effective bandwidth).
        /// </summary>
        public float MaskingNoise;
        /// <summary>
        /// L_T - L_G + 2 + lg(1 + (f / 502) ^ 2.5).
        /// </summary>
        public float Audibility;
        /// <summary>
        /// Expanded uncertainty (90 %) of the audibility.
        /// </summary>
        public float Uncertainty;
        /// <summary>
        /// Level of all lines in the critical band, corrected for the window.
        /// </summary>
        public float LevelCB;
        /// <summary>
        /// The critical band around the tone.
        /// </summary>
        public FrequencyRange CB;
        /// <summary>
        /// Lowest and highest noise line of the critical band.
        /// </summary>
        public FrequencyRange CbNoise;
        /// <summary>
        /// Other tones of the critical band were summed into this one.
        /// </summary>
        public bool Consolidated;
    }
}
