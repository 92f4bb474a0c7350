using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// An unsigned setting of the SLM's settings blocks.
    /// </summary>
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct set_UnsignedInt : ISupportByteArrayConversion
    {
        public UInt32 data;
    }
}
