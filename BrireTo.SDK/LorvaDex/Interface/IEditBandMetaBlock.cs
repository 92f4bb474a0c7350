/*
 * Edit bands in a SortedList ordered by int key, plus an EndAdjusted flag.
 */
using System.Collections.Generic;
using BrireTo.SDK.LorvaDex.MetaData;

namespace BrireTo.SDK.LorvaDex.Interface
{
    public interface IEditBandMetaBlock
    {
        SortedList<int, EditBandInfo> EditBands { get; set; }

        bool EndAdjusted { get; set; }
    }
}
