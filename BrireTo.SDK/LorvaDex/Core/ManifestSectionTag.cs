using System;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Tags written into ManifestEntrySpartan_t.tag: overall 0, session log 1, notes 2, time history 3,
    /// sound records 4, meas history 5 (M730FileMerge writes 0..4).
    /// </summary>
    public enum ManifestSectionTag
    {
        OverallData = 0,
        SessionLog = 1,
        SessionNote = 2,
        TimeHistoryDataFile = 3,
        MeasHistDataFile = 5
    }
}
