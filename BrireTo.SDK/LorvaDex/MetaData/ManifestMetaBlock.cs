/*
 * Defines the manifest metadata block, which lists MetaBlockInfo entries and records file
 * positions for the end of meter data and the next metadata block.
 */
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using System;
using System.Collections.Generic;
using OperationIdType = System.Int64;

namespace BrireTo.SDK.LorvaDex.MetaData
{
    public class ManifestMetaBlock : BrireTo.SDK.LorvaDex.Interface.IMetaBlock, IManifestMetaBlock
    {
        IList<MetaBlockInfo> _blockList;
        public BlockTag BlockTag { get; set; }
        public long EndOfMeterDataPos { get; set; }
        public long NextMetaBlockPos { get; set; }
        public string Version { get; set; }

        public IList<MetaBlockInfo> BlockList { get { return _blockList; } set { _blockList = value; } }

        /// <summary>
        /// This is a readonly field rather than a property, fixed at construction and separate from
        /// the settable Version.
        /// </summary>
        public readonly string AppVersion = "4.6.2";

        public ManifestMetaBlock()
        {
            BlockTag = BlockTag.Manifest;
            _blockList = new List<MetaBlockInfo>();
        }
    }
}
