/*
 * A metadata block holding its markers as a list of MarkerInfo entries.
 */
using System.Collections.Generic;
using BrireTo.SDK.LorvaDex.MetaData;

namespace BrireTo.SDK.LorvaDex.Interface
{
    public interface ICommentMetaBlock
    {
        List<MarkerInfo> Markers { get; set; }
    }
}
