using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// A 1/3 octave reference spectrum setting.
    /// </summary>
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct set_ThirdOctaveSpectrum : ISupportByteArrayConversion
    {
        /// <summary>
        /// Stored inline as ThirdOctaveBins × 4 bytes, not as a pointer.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = GalneRo.ThirdOctaveBins)]
        public float[] data;
    }
}
