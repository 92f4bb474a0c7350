using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// The 48 OBA bins: 12 octave bins first, then 36 third-octave bins. 4800 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct ObaData48Bins_t : ISupportByteArrayConversion
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 48)]
        public DetectorTs_t[] oba;
    }
}
