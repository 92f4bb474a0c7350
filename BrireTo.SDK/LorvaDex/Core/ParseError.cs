/*
 * Gives each part its own bit, 0 through 26 of a uint, so any mix of failed parts fits in one
 * value. Test a part with (value & flag) != 0.
 */
using System;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Parts of a record that failed to parse, combined with |=.
    /// </summary>
    [Flags]
    public enum ParseError : uint
    {
        /// <summary>
        /// HasFlag(None) is true for every value, so compare the whole value with None instead.
        /// </summary>
        None = 0u,
        DeviceInfo = 1u << 0,
        SystemSettings = 1u << 1,
        MeasSettings = 1u << 2,
        CustomReportSettings = 1u << 3,
        Overall = 1u << 4,
        OBA = 1u << 5,
        Excd = 1u << 6,
        LnConfig = 1u << 7,
        Ln = 1u << 8,
        Daily = 1u << 9,
        ProfileData = 1u << 10,
        PreCal = 1u << 11,
        PostCal = 1u << 12,
        RangeData = 1u << 13,
        DeviceDesc = 1u << 14,
        AgencyApproval = 1u << 15,
        RoomsOba = 1u << 16,
        RoomsNc = 1u << 17,
        RoomsRc = 1u << 18,
        RoomsNr = 1u << 19,
        TimeHistory = 1u << 20,
        SessionLog = 1u << 21,
        SoundRec = 1u << 22,
        Note = 1u << 23,
        MeasAnyData = 1u << 24,
        RecLnData = 1u << 25,
        RecObaData = 1u << 26
    }
}
