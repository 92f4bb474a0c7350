/*
 * Fixed sizes, file and block version numbers and feature firmware versions of the Spartan data
 * files; all are constants except the manifest section list. Several values repeat elsewhere: the
 * dose channels and the Ln range equal those of SlmConstants, and some blocks have both a current
 * and an older version name.
 */
namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Sizes, block versions and firmware versions of the Spartan data files.
    /// </summary>
    public static class SpartanConstants
    {
        #region Sizes

        /// <summary>
        /// A, C and Z, the SpartanWeighting values that index the detector arrays.
        /// </summary>
        public const int NumWeightings = 3;

        /// <summary>
        /// Detectors per weighting; index 3 is the linear (integrating) one.
        /// </summary>
        public const int NumDetectors = 4;

        public const int NumOba = 9;
        public const int Num821OctaveBins = 12;
        public const int Num821ThirdBins = 36;
        /// <summary>
        /// 48 bins: 12 octave plus 36 third-octave bins.
        /// </summary>
        public const int NumObaAllBins = Num821OctaveBins + Num821ThirdBins;

        public const int DoseChannels = 4;
        public const int NumVirtDos = 4;
        public const int DoseAlarms = 2;
        public const int NumLn = 6;
        public const int NumExcd = 5;
        public const int NumOptionsBanks = 8;
        public const int ProfileGraphPoints = 10;
        public const int RangeDataSize = 210;

        /// <summary>
        /// Six, the length of Mx21ManifestSections.
        /// </summary>
        public const int NumManifestEntries = 6;

        /// <summary>
        /// The sections of an X21 file's manifest, in manifest order.
        /// </summary>
        public static readonly SpartanFileBlock[] Mx21ManifestSections =
        {
            SpartanFileBlock.Overall, SpartanFileBlock.SessionLog, SpartanFileBlock.Note,
            SpartanFileBlock.TimeHistory, SpartanFileBlock.SoundRecords, SpartanFileBlock.MeasHist
        };

        /// <summary>
        /// The time history columns before the metrics: timestamp and flags.
        /// </summary>
        public const uint FirstMetricColumnOffset = 2;

        public const int OverallUpdatesPerSec = 8;
        /// <summary>
        /// Float division: 1f / 8 = 0.125 s, where integer 1 / 8 would be 0.
        /// </summary>
        public const float OverallUpdateTime = 1f / OverallUpdatesPerSec;

        /// <summary>
        /// 10 bins per dB over 20 to 150 dB gives 130 × 10 = 1300 bins, SlmConstants.NumLnStatBins.
        /// </summary>
        public const int LnBinsPerdB = 10;
        public const float LnLowerdB = 20f;
        public const float LnUpperdB = 150f;

        public const float OshaHcCriterionLevel = 90f;

        public const string ManifestString = "MANIFEST";

        #endregion

        #region File and block versions

        public const int ManifestVersion = 2;
        public const int OverallFileVersion = 8;
        public const int Mx21OverallFileVersion = 8;
        /// <summary>
        /// The 730 writes overall files of version 7, one below the others.
        /// </summary>
        public const int M730OverallFileVersion = 7;
        public const int THVersion = 4;
        /// <summary>
        /// X21 time history is one version above THVersion: 5 against 4.
        /// </summary>
        public const int Mx21THVersion = 5;
        public const int SLogVersion = 1;
        public const int NotesVersion = 1;
        /// <summary>
        /// Unsuffixed names hold the newest number: MeasHistVersion is 3, with MeasHistVersionV2
        /// for version 2.
        /// </summary>
        public const int MeasHistVersion = 3;
        public const int MeasHistVersionV2 = 2;

        public const int DeviceInfoVersion = 2;
        public const int DeviceInfoVersion1 = 1;
        public const int DeviceDescVersion = 1;
        /// <summary>
        /// SystemSettingsVersion and SystemSettingsVersion3 are both 3; version 2 is the layout of
        /// SysSettingsSpartanNoAdmin_t, without AdminPass and AdminFlags.
        /// </summary>
        public const int SystemSettingsVersion = 3;
        public const int SystemSettingsVersion2 = 2;
        public const int SystemSettingsVersion3 = 3;
        public const int MeasSettingsVersion = 3;
        public const int MeasSettingsVersion1 = 1;
        public const int MeasSettingsVersion2 = 2;
        public const int CustomReportSettingsVersion = 1;
        public const int OverallDataVersion = 2;
        public const int OverallDataVersionV1 = 1;
        public const int ObaDataVersion = 2;
        public const int ObaDataVersion1 = 1;
        public const int ExcdDataVersion = 1;
        public const int LnConfigVersion = 1;
        public const int LnDataVersion = 1;
        public const int DailyDataVersion = 1;
        public const int ProfileDataVersion = 1;
        public const int RangeDataVersion = 1;
        public const int PrePostCalVersion = 2;
        public const int AgencyApprovalParserVersion = 1;

        #endregion

        #region Firmware versions that bring a feature

        public const string LAIeqAvailableVersion = "2.0.0";
        /// <summary>
        /// X21 measurement history gains Ln and octave data at the same firmware, 2.1.0.
        /// </summary>
        public const string X21MeasHistLnAvailableVersion = "2.1.0";
        public const string X21MeasHistObaAvailableVersion = "2.1.0";
        public const string RoomsNrAvailableVersion = "2.2.0";

        #endregion
    }
}
