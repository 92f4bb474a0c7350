/*
 * A metadata block holding a settable list of MetaBlockInfo entries.
 */
using System.Collections.Generic;
using BrireTo.SDK.LorvaDex.MetaData;

namespace BrireTo.SDK.LorvaDex.Interface
{
    public interface IManifestMetaBlock
    {
        IList<MetaBlockInfo> BlockList { get; set; }
    }
}
