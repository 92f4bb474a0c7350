using System;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Bank 3 of the time history metric flags; no metric defined yet.
    /// </summary>
    [Flags]
    [TimeHistoryFlagsBank(3)]
    public enum TimeHistoryMetricFlags_B3 : uint
    {
        None = 0u
    }
}
