using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// DetectorTs_t seen as an array: detector[0..2] are the time weightings in DetectorSelect_t
    /// order and detector[3] is linear. Same 100 bytes as DetectorTs_t.
    /// </summary>
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct DetectorArrayTs_t : ISupportByteArrayConversion
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public LevelTs_t[] detector;
        public LevelTs_t peak;
    }
}
