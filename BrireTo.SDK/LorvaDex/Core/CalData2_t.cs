/*
 * Preamp calibration in sequential layout: four 4-byte fields, then spectralData as a fixed run of
 * 36 floats, 160 bytes in all.
 */
using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Core
{
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct CalData2_t : ISupportByteArrayConversion
    {
        public Int32 preampType;
        public UInt32 calibrationDate;
        public float calibrationScale;
        public Int32 bins;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)]
        public float[] spectralData;
    }
}
