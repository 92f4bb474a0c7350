using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// Ln statistics table: count of samples in each level bin.
    /// </summary>
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct LnTable_t : ISupportByteArrayConversion
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.NumLnStatBins + 1)]
        public Int32[] bins;
    }
}
