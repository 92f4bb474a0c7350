/*
 * NC result of room acoustics: an Int32 then two floats, marshalled in order as 12 bytes.
 */
using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Core
{
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct RaNcResult_t : ISupportByteArrayConversion
    {
        public Int32 NumNc;
        public float Freq;
        public float Sil;
    }
}
