using System;
using System.Runtime.InteropServices;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// The block being parsed: its tag (and the tag before it), total length with the header,
    /// payload length, record count, version, and the stream positions of its start, payload and
    /// end (SlmTranslator.ParseRecord).
    /// </summary>
    [StructLayout(LayoutKind.Sequential), Serializable]
    public struct BlockInfo
    {
        public BlockTag lastType;
        public BlockTag type;
        public int len;
        public int dataLen;
        public int numRecords;
        public int ver;
        public long start;
        public long dataStart;
        public long boundary;
    }
}
