using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// The calibration check block: the checks, then the standard level of each.
    /// </summary>
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct CalCheckHistory_t : ISupportByteArrayConversion
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.CalHists)]
        public CalData2_t[] entries;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.CalHists)]
        public float[] standardLevel;
    }
}
