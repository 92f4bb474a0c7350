using System;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// Metadata block tags as written by version 4.0 files, without the 10000 offset of BlockTag.
    /// </summary>
    public enum BlockTag40
    {
        GeneralInfo = 42,
        EditBands = 43,
        Comments = 44,
        Rt60Decay = 45,
        ChartInfo = 46,
        SoundRecords = 47
    }
}
