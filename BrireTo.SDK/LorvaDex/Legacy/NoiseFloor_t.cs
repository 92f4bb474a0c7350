/*
 * Lays out the noise floors block as a sequential struct of two 4 byte scalars followed by seven
 * float arrays, sized by the number of weightings and by the number of full and third octave
 * bands.
 */
using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// The noise floors block: preamp, overload level, and the under range limits and noise floors
    /// (dB) of the weightings and bands.
    /// </summary>
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct NoiseFloor_t : ISupportByteArrayConversion
    {
        public Int32 preampType;
        public float overload;
        /// <summary>
        /// The three weighting arrays each hold NumWeights floats; the whole block is 4 times (2 +
        /// 3 times NumWeights + 2 times FullOctaveBins + 2 times ThirdOctaveBins) bytes, so
        /// changing any of those constants changes its size.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = GalneRo.NumWeights)]
        public float[] underRangeRms;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = GalneRo.NumWeights)]
        public float[] underRangePeak;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = GalneRo.NumWeights)]
        public float[] noiseFloor;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = GalneRo.FullOctaveBins)]
        public float[] underRangeOctave;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = GalneRo.ThirdOctaveBins)]
        public float[] underRangeThirdOctave;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = GalneRo.FullOctaveBins)]
        public float[] noiseFloorOctave;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = GalneRo.ThirdOctaveBins)]
        public float[] noiseFloorThirdOctave;
    }
}
