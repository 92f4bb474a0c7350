using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// Time weighted average of one dosimeter channel. 20 bytes; OverallDataSpartan_t holds 4.
    /// </summary>
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct Twa_t : ISupportByteArrayConversion
    {
        public UInt32 count;        // number of overall updates accumulated
        public float time;          // accumulated time in seconds
        public UInt32 dose;         // high 32 bits of the accumulated dose
        public UInt32 dosefract;    // low 32 bits of the accumulated dose
        public float level;         // time weighted average (linear)
    }
}
