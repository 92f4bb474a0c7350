using System;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Flags word at the start of each time history row (UInt16 in v1-v4, UInt32 in v5).
    /// </summary>
    [Flags]
    public enum TimeHistoryFlags : uint
    {
        STOP = 1u << 0,
        PAUSED = 1u << 1,
        START = 1u << 2,
        PARTIAL = 1u << 3,
        OVERLOAD = 1u << 4,
        BUMP = 1u << 5,
        MOTION = 1u << 6,
        DATA_INVALID = 1u << 7,
        USB_POWERED = 1u << 8,
        QI_POWERED = 1u << 9,
        EXT_V_POWERED = 1u << 10
    }
}
