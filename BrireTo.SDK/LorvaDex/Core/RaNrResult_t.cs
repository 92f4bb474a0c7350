/*
 * NR result of room acoustics: one Int32 then one float, marshalled in order as 8 bytes.
 */
using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Core
{
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct RaNrResult_t : ISupportByteArrayConversion
    {
        public Int32 NumNr;
        public float Freq;
    }
}
