using System;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// State carried across the audio blocks of a record: the first block fixes the format (and its
    /// leading token), and a block of another format is marked not valid.
    /// </summary>
    public struct AudioBlockInfo
    {
        public bool firstRec;
        public int audioRecord;
        public bool valid;
        public AudioFormat format;
        public string token;
    }
}
