using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// Count and total time of one event trigger.
    /// </summary>
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct EventCounter_t : ISupportByteArrayConversion
    {
        public UInt32 count;
        public float elapsed_time;
    }
}
