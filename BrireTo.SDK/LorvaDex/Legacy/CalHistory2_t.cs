/*
 * A marshalled calibration history block: a fixed array of SlmConstants.CalHists calibration
 * entries, laid out in sequence so LDConvert can turn it into bytes and back.
 */
using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// The calibration history block.
    /// </summary>
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct CalHistory2_t : ISupportByteArrayConversion
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.CalHists)]
        public CalData2_t[] entries;
    }
}
