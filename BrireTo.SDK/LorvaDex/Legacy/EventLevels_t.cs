using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// A, C and Z weighted levels of an event (linear).
    /// </summary>
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct EventLevels_t : ISupportByteArrayConversion
    {
        public float a_leq;
        public float a_lmax;
        public float a_lpeak;
        public float c_leq;
        public float c_lmax;
        public float c_lpeak;
        public float z_leq;
        public float z_lmax;
        public float z_lpeak;
    }
}
