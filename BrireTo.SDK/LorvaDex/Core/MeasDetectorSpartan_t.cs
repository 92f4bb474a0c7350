using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// One detector of one weighting in a measurement history interval.
    /// </summary>
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct MeasDetectorSpartan_t : ISupportByteArrayConversion
    {
        public float level;
        public float max;
        public float min;
        public UInt32 tmax;
        public UInt32 tmin;
        public float dose;
    }
}
