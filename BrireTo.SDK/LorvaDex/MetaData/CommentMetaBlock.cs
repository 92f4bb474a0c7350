/*
 * Defines the comments metadata block, which is tagged as comments and holds a list of MarkerInfo
 * entries that starts out empty.
 */
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using System.Collections.Generic;
using OperationIdType = System.Int64;

namespace BrireTo.SDK.LorvaDex.MetaData
{
    public class CommentMetaBlock : BrireTo.SDK.LorvaDex.Interface.IMetaBlock, ICommentMetaBlock
    {
        public BlockTag BlockTag { get; set; }
        public List<MarkerInfo> Markers { get; set; }

        public CommentMetaBlock()
        {
            BlockTag = BlockTag.Comments;
            Markers = new List<MarkerInfo>();
        }
    }
}
