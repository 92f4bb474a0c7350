/*
 * Describes one entry in a manifest's block list: a block tag, an offset, a length and extra text.
 */
using BrireTo.SDK.LorvaDex.Legacy;
using OperationIdType = System.Int64;

namespace BrireTo.SDK.LorvaDex.MetaData
{
    public class MetaBlockInfo : BrireTo.SDK.LorvaDex.Interface.IMetaBlock, BrireTo.SDK.LorvaDex.Interface.IMetaBlockInfo
    {
        public BlockTag BlockTag { get; set; }
        public long Offset { get; set; }
        public long Length { get; set; }
        public string ExtraInfo { get; set; }

        /// <summary>
        /// A parameterless instance is tagged InternalOnly, with Offset and Length at 0.
        /// </summary>
        public MetaBlockInfo() : this(BlockTag.InternalOnly) { }

        public MetaBlockInfo(BlockTag tag)
        {
            BlockTag = tag;
            ExtraInfo = string.Empty;
        }
    }
}
