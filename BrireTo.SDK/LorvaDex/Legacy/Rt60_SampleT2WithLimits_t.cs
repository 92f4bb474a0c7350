using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// One RT60 decay with the sample limits of each band.
    /// </summary>
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct Rt60_SampleT2WithLimits_t : ISupportByteArrayConversion
    {
        public Rt60T2_t T2;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = GalneRo.ThirdOctaveBins)]
        public Rt60DataLimits_t[] idxPts;
    }
}
