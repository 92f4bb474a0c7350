using System;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// The Ln table of older firmware: sample count and level bins from baseDB (1 dB bins, or 0.1 dB
    /// bins for version 2). Bin 0 counts the levels under the range.
    /// </summary>
    [Serializable]
    public struct SlmLnInfo_t
    {
        public int version;
        public int samples;
        public float baseDB;
        public int status;
        public int[] lnTable;
    }
}
