/*
 * Lays out the per-band reverberation results of one decay or of an average as a fixed binary
 * block. It holds two Int32 values, then eleven float arrays of GalneRo.ThirdOctaveBins entries
 * each, in declaration order.
 */
using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// RT60 results per 1/3 octave band.
    /// </summary>
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct Rt60T2_t : ISupportByteArrayConversion
    {
        public Int32 includedInAvg;
        public Int32 position;
        /// <summary>
        /// Each array takes GalneRo.ThirdOctaveBins floats inline in the sequential layout. Moving,
        /// adding or resizing a field therefore shifts every byte after it.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = GalneRo.ThirdOctaveBins)]
        public float[] Leq;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = GalneRo.ThirdOctaveBins)]
        public float[] Lmax;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = GalneRo.ThirdOctaveBins)]
        public float[] Lbk;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = GalneRo.ThirdOctaveBins)]
        public float[] EDT;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = GalneRo.ThirdOctaveBins)]
        public float[] T20;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = GalneRo.ThirdOctaveBins)]
        public float[] T30;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = GalneRo.ThirdOctaveBins)]
        public float[] Cu;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = GalneRo.ThirdOctaveBins)]
        public float[] NL_T20;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = GalneRo.ThirdOctaveBins)]
        public float[] NL_T30;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = GalneRo.ThirdOctaveBins)]
        public float[] SD_T20;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = GalneRo.ThirdOctaveBins)]
        public float[] SD_T30;
    }
}
