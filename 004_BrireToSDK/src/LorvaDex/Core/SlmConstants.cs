namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Constants of the SLM records.
    /// </summary>
    public static class SlmConstants
    {
        /// <summary>
        /// SpectraInfo_t.type of an octave and a third-octave spectrum.
        /// </summary>
        public const int FullOctave = 1;
        public const int ThirdOctave = 3;
    }
}
