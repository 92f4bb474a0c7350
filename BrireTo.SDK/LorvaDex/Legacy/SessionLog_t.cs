using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// A session log entry: time, cause in the low byte of flags, a count and a value.
    /// </summary>
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct SessionLog_t : ISupportByteArrayConversion
    {
        public UInt32 timestamp;
        public UInt32 flags;
        public UInt32 count;
        public SessionLogData_t data;
    }
}
