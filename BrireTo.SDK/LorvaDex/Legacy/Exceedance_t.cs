using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// An exceedance (event): time history index, time, levels, event time history counts, flags
    /// (0x400 overload, 0x800 octave overload), sound record and event time history location.
    /// </summary>
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct Exceedance_t : ISupportByteArrayConversion
    {
        public UInt32 THrecord;
        public UInt32 timestamp;
        public float duration;
        public float level;
        public float max;
        public float pkmax;
        public UInt32 tmax;
        public Int32 ExTHcount;
        public Int32 ExTHpretrigger;
        public Int32 ExTHposttrigger;
        public float triglevel;
        public UInt32 flag;
        public Int32 NumSR;
        public Int32 CurrExTHlocation;
    }
}
