/*
 * Defines the edit bands metadata block, which holds edit bands keyed by int and an end-adjusted
 * flag.
 */
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using System.Collections.Generic;
using OperationIdType = System.Int64;

namespace BrireTo.SDK.LorvaDex.MetaData
{
    public class EditBandMetaBlock : BrireTo.SDK.LorvaDex.Interface.IMetaBlock, BrireTo.SDK.LorvaDex.Interface.IEditBandMetaBlock
    {
        public BlockTag BlockTag { get; set; }
        /// <summary>
        /// A SortedList enumerates in ascending key order. Adding a key that is already present
        /// throws ArgumentException.
        /// </summary>
        public SortedList<int, EditBandInfo> EditBands { get; set; }
        public bool EndAdjusted { get; set; }

        public EditBandMetaBlock()
        {
            BlockTag = BlockTag.EditBands;
            EditBands = new SortedList<int, EditBandInfo>();
        }
    }
}
