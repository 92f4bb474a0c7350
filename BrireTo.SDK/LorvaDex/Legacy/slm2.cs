using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// The overall block: run times, the A, C and Z weighted detector levels, and the 1/1 and 1/3 octave
    /// band levels. count is the run time in tenths of a second; the times are meter seconds.
    /// </summary>
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct slm2 : ISupportByteArrayConversion
    {
        public UInt32 flags;
        public UInt32 runtime;
        public UInt32 pausetime;
        public UInt32 count;
        public UInt32 starttime;
        public UInt32 endtime;
        public DetectorTs_t a;
        public DetectorTs_t c;
        public DetectorTs_t z;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = GalneRo.FullOctaveBins)]
        public Detector_t[] octave;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = GalneRo.ThirdOctaveBins)]
        public Detector_t[] third;
    }
}
