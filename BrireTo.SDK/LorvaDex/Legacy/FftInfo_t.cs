using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// Head of an FFT spectrum: arrSize levels of average and of maximum follow.
    /// </summary>
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct FftInfo_t : ISupportByteArrayConversion
    {
        public UInt32 arrSize;
        public UInt32 timestamp;
        public float frequencySpan;
        public UInt32 numLines;
    }
}
