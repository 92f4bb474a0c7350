using System;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// On-disk version numbers of sections and blocks (cast from the header ver fields). Names that share a
    /// value are aliases used by different parsers.
    /// </summary>
    public enum SpartanFileBlockVersion
    {
        Unknown = 0,
        TimeHist1 = 1,
        All = 1,
        OverallV1 = 1,
        OctaveBandv1 = 1,
        PrePostV1 = 1,
        TimeHist2 = 2,
        SysSettingsV2 = 2,
        MeasSettingsV2 = 2,
        ManifestDataEntry2 = 2,
        PrePostCal2 = 2,
        TimeHist3 = 3,
        V3 = 3,
        TimeHist4 = 4,
        V4 = 4,
        TimeHist5 = 5,
        Overall6 = 6,
        Overall7 = 7,
        Overall8 = 8,
        Overall9 = 9,
        Overall10 = 10,
        Overall11 = 11,
        Overall12 = 12,
        Overall738 = 738
    }
}
