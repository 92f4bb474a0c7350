using System;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Session log entry type, read as UInt16 at byte 4 of each 8-byte entry.
    /// </summary>
    public enum SpartanSLogType : ushort
    {
        Run,
        Stop,
        Pause,
        Resume,
        SoundRec,
        Disconnect,
        Connect,
        Fault
    }
}
