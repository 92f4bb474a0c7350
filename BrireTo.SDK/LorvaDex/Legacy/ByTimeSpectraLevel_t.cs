using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// The RT60 average decay by time: sample count, limits and the samples of each band.
    /// </summary>
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct ByTimeSpectraLevel_t : ISupportByteArrayConversion
    {
        public Int32 numFreqBands;
        public Int32 sampleCount;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = GalneRo.ThirdOctaveBins)]
        public Rt60DataLimits_t[] idxPts;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = GalneRo.ThirdOctaveBins)]
        public Rt60Samples_t[] freq;
    }
}
