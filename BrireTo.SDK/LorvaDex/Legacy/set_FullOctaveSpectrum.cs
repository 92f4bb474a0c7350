using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// A 1/1 octave reference spectrum setting.
    /// </summary>
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct set_FullOctaveSpectrum : ISupportByteArrayConversion
    {
        /// <summary>
        /// Stored inline as FullOctaveBins × 4 bytes, not as a pointer.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = GalneRo.FullOctaveBins)]
        public float[] data;
    }
}
