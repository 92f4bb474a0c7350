using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Core
{
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct OverloadCountSpartan_t : ISupportByteArrayConversion
    {
        public UInt32 count;        // number of overload events
        public float duration;      // total overload time in seconds
    }
}
