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

        /// <summary>
        /// Block versions run from 1 to one below this (SlmTranslator.ValidVersion).
        /// </summary>
        public const int MaxStructVersion = 64;

        /// <summary>
        /// Dosimeter channels of the settings and dose blocks.
        /// </summary>
        public const int DoseChannels = 4;

        /// <summary>
        /// Event counters of the exceedance block: SPL trigger 1 and 2, peak trigger 1 to 3.
        /// </summary>
        public const int NumEventCounters = 5;

        /// <summary>
        /// User defined Ln percentiles.
        /// </summary>
        public const int NumLns = 6;

        public const int NumMarkers = 10;

        /// <summary>
        /// Entries of the calibration history and calibration check blocks.
        /// </summary>
        public const int CalHists = 10;

        public const int MaxDecaysPerPosition = 10;

        /// <summary>
        /// Samples per band of an RT60 decay by time.
        /// </summary>
        public const int NumRt60TimeSamples = 500;

        /// <summary>
        /// Default Ln statistics range: 10 bins per dB from 20 dB to 150 dB.
        /// </summary>
        public const int LnBinsPerdB = 10;
        public const float LnLowerdB = 20f;
        public const float LnUpperdB = 150f;

        /// <summary>
        /// Bins of the Ln statistics table of the default range, and of the legacy 1 dB table
        /// from 0 dB.
        /// </summary>
        public const int NumLnStatBins = 1300;
        public const int NumStatBins = 150;

        /// <summary>
        /// Ln table version from which a table holds NumLnStatBins + 1 bins.
        /// </summary>
        public const int NewCalcLnVersion = 3;

        /// <summary>
        /// Ln table versions up to this one are legacy tables, read from LnInfo.
        /// </summary>
        public const int LegacyLnTableVersion = 2;
    }
}
