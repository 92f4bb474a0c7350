using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Core
{
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct PrePostCalSpartan_v2_t : ISupportByteArrayConversion
    {
        public UInt32 date;         // calibration time stamp
        public float cal_level;     // calibrator level in dB
        public float sensitivity;   // dB re 1 V/Pa
        public float deviation;     // post-cal sensitivity minus pre-cal sensitivity
    }
}
