/*
 * RC result of room acoustics: Int32, two floats, then Int32, marshalled in order as 16 bytes.
 */
using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Core
{
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct RaRcResult_t : ISupportByteArrayConversion
    {
        public Int32 NumRc;
        public float Lmf;
        public float Qai;
        public Int32 Classification;
    }
}
