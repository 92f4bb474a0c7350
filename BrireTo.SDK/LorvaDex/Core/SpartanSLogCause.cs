using System;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Session log entry cause, read as UInt16 at byte 6 of each 8-byte entry.
    /// </summary>
    public enum SpartanSLogCause : ushort
    {
        Local,
        Remote,
        Timer,
        Power,
        Event,
        Memory,
        DataLoss
    }
}
