using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Header of a block in the SLM archive and in the metadata trailer. Not the Spartan
    /// BlockHeaderSpartan_t.
    /// </summary>
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct BlockHeader_t : ISupportByteArrayConversion
    {
        public UInt32 tag;
        public UInt32 length;       // block length including this header
        public UInt32 records;
        public UInt32 this_prev;
        public UInt32 ver;
    }
}
