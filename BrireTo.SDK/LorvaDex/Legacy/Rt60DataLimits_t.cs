using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// Sample indices of an RT60 decay: start, -20 dB, -30 dB and stop.
    /// </summary>
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct Rt60DataLimits_t : ISupportByteArrayConversion
    {
        public Int32 startPoint;
        public Int32 twentydBPoint;
        public Int32 thirtydBPoint;
        public Int32 stopPoint;
    }
}
