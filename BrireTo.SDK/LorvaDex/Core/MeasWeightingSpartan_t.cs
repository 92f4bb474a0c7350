using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Core
{
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct MeasWeightingSpartan_t : ISupportByteArrayConversion
    {
        // detector[0..2] are the time weightings in DetectorSelect_t order, detector[3] is linear.
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public MeasDetectorSpartan_t[] detector;
        public LevelTs_t peak;
    }
}
