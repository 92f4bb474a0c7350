/*
 * A metadata block that holds the list of sound record entries.
 */
using System.Collections.Generic;
using BrireTo.SDK.LorvaDex.MetaData;

namespace BrireTo.SDK.LorvaDex.Interface
{
    public interface ISoundRecordMetaBlock
    {
        IList<SoundRecordInfo> SoundRecords { get; set; }
    }
}
