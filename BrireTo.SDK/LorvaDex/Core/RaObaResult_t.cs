using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Room acoustics octave band levels (10 bands).
    /// </summary>
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct RaObaResult_t : ISupportByteArrayConversion
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
        public float[] Oba;
    }
}
