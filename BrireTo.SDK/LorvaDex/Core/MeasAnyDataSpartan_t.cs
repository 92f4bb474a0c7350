using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Payload of the MeasHistAnyData (19) block of a measurement history interval.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4), Serializable]
    public struct MeasAnyDataSpartan_t : ISupportByteArrayConversion
    {
        public UInt32 flags;
        public UInt32 starttime;
        public float runtime;
        public float pausetime;
        public UInt32 endtime;
        public UInt32 sound_record;
        public OverloadSpartan_t overloads;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
        public float[] profile;
        // One entry per frequency weighting.
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public MeasWeightingSpartan_t[] allData;
    }
}
