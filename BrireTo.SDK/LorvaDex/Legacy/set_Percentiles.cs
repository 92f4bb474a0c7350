using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// The Ln percentiles setting.
    /// </summary>
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct set_Percentiles : ISupportByteArrayConversion
    {
        /// <summary>
        /// Stored inline as SlmConstants.NumLns floats, not as a pointer.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.NumLns)]
        public float[] data;
    }
}
