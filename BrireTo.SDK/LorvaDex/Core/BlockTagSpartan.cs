/*
 * Tags of Spartan file sections. Values 0 to 28 are section numbers, each with a DisplayString key
 * for its name. The large members are some of those numbers already turned into start or end tags.
 */
using System;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Section and block tags of Spartan files. A block starts with 730000000 + value and ends with value - 730000000
    /// (GetBlockStartTag / GetBlockEndTag), e.g. Notes = 10 gives 730000010 and -729999990.
    /// The *ManifestEntry and ManifestData members and the Measg/OneFourth/End* members are whole on-disk tags,
    /// written or compared directly (SpartanDirectoryToFile, SpartanOverallParserV4).
    /// </summary>
    public enum BlockTagSpartan
    {
        /// <summary>
        /// Invalid is the enum's default, so a tag that was never set reads as Invalid.
        /// </summary>
        [DisplayString("GIDS_invalid")]
        Invalid = 0,
        [DisplayString("GIDS_systemSettings")]
        SystemSettings = 1,
        [DisplayString("GIDS_measurementSettings")]
        MeasSettings = 2,
        [DisplayString("GIDS_customReportSettings")]
        CustomReportSettings = 3,
        [DisplayString("GIDS_overall")]
        Overall = 4,
        [DisplayString("GIDS_lnConfiguration")]
        LnConfig = 5,
        [DisplayString("GIDS_octaveBands")]
        OBA = 6,
        [DisplayString("GIDS_timeHistory")]
        TimeHist = 7,
        [DisplayString("GIDS_soundRecords")]
        SoundRecords = 8,
        [DisplayString("GIDS_sessionLog")]
        SessionLog = 9,
        [DisplayString("GIDS_notes")]
        Notes = 10,
        [DisplayString("GIDS_manifest")]
        Manifest = 11,
        [DisplayString("GIDS_deviceInfo")]
        DeviceInfo = 12,
        [DisplayString("GIDS_preCalibration")]
        PreCal = 13,
        [DisplayString("GIDS_postCalibration")]
        PostCal = 14,
        [DisplayString("GIDS_exceedances")]
        Excd = 15,
        [DisplayString("GIDS_lnStatistics")]
        Ln = 16,
        [DisplayString("GIDS_dailyNoise")]
        Daily = 17,
        [DisplayString("GIDS_measurementHistory")]
        MeasHistData = 18,
        [DisplayString("GIDS_measurementHistoryData")]
        MeasHistAnyData = 19,
        [DisplayString("GIDS_profileData")]
        ProfileData = 20,
        [DisplayString("GIDS_deviceDescription")]
        DeviceDesc = 21,
        [DisplayString("GIDS_rangeData")]
        RangeData = 22,
        /// <summary>
        /// No member has the value 23, so a tag of 23 has no name here.
        /// </summary>
        [DisplayString("GIDS_agencyApproval")]
        AgencyApproval = 24,
        [DisplayString("GIDS_roomsOba")]
        RoomsOba = 25,
        [DisplayString("GIDS_roomsNc")]
        RoomsNc = 26,
        [DisplayString("GIDS_roomsRc")]
        RoomsRc = 27,
        [DisplayString("GIDS_roomsNr")]
        RoomsNr = 28,
        /// <summary>
        /// The start tag of Manifest (11).
        /// </summary>
        ManifestData = 730000011,
        /// <summary>
        /// Each manifest entry is the start tag of its section: Overall 4, SessionLog 9, Notes 10,
        /// TimeHist 7, SoundRecords 8 and MeasHistData 18.
        /// </summary>
        OverallManifesteEntry = 730000004,
        SlogManifestEntry = 730000009,
        NoteManifestEntry = 730000010,
        TimeHistManifestEntry = 730000007,
        SrecManifestEntry = 730000008,
        MeasManifestEntry = 730000018,
        /// <summary>
        /// The start tags of MeasSettings (2) and OBA (6), under other names.
        /// </summary>
        MeasgSettings = 730000002,
        OneFourthOctaveData = 730000006,
        /// <summary>
        /// End tags are the section value minus 730000000: DeviceInfo 12 gives -729999988, and
        /// SystemSettings 1, MeasSettings 2, Overall 4, OBA 6, PreCal 13 and PostCal 14 follow the
        /// same rule.
        /// </summary>
        EndDeviceInfo = -729999988,
        EndSystemSettings = -729999999,
        EndMeasgSettings = -729999998,
        EndOverall = -729999996,
        EndOneFourthOctaveData = -729999994,
        EndPreCal = -729999987,
        EndPostCal = -729999986
    }
}
