using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// Head of a time history record. With bit 31 of flag set the record is an action (action,
    /// record); otherwise level is the first value and the other values follow it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct TimeHistory_t : ISupportByteArrayConversion
    {
        public UInt32 flag;
        public UInt32 timestamp;
        public float duration;
        public UInt16 action;
        public UInt16 record;
        public float level;
    }
}
