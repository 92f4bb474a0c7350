using System;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// An Ln statistics table with its block version and number of level bins (after the under
    /// range bin), binned as the record's LnStatConfig says.
    /// </summary>
    [Serializable]
    public struct LnStatTable_t
    {
        public int version;
        public int numBins;
        public LnTable_t lnTable;
    }
}
