using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// Overload counts and durations of the overall and octave band measurements.
    /// </summary>
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct Overload_t : ISupportByteArrayConversion
    {
        public Int32 count;
        public float duration;
        public Int32 OBAcount;
        public float OBAduration;
    }
}
