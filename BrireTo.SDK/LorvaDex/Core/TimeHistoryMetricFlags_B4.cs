using System;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Bank 4 of the time history metric flags; no metric defined yet.
    /// </summary>
    [Flags]
    [TimeHistoryFlagsBank(4)]
    public enum TimeHistoryMetricFlags_B4 : uint
    {
        None = 0u
    }
}
