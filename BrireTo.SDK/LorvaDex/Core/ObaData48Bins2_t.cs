using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Same bytes as ObaData48Bins_t (4800), with each bin's detectors addressable by index.
    /// </summary>
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct ObaData48Bins2_t : ISupportByteArrayConversion
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 48)]
        public DetectorArrayTs_t[] oba;
    }
}
