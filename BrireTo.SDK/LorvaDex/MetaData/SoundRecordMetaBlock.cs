  /*
   * SoundRecordInfo is a MetaBlockInfo whose constructor fixes its tag to SoundRecords.
   * SoundRecordMetaBlock carries the same tag and a list of these entries, which starts empty but
   * can be replaced, even with null, through its setter.
   */
  using System.Collections.Generic;
  using BrireTo.SDK.LorvaDex.Core;
  using BrireTo.SDK.LorvaDex.Interface;
  using BrireTo.SDK.LorvaDex.Legacy;

  namespace BrireTo.SDK.LorvaDex.MetaData
  {
    public class SoundRecordInfo : MetaBlockInfo, ISoundRecordInfo
    {
      public SoundRecordInfo() : base(BlockTag.SoundRecords)
      {
      }
    }

    public class SoundRecordMetaBlock : IMetaBlock, ISoundRecordMetaBlock
    {
      public BlockTag BlockTag { get; set; }

      private IList<SoundRecordInfo> _soundRecords;
      public IList<SoundRecordInfo> SoundRecords { get { return _soundRecords; } set { _soundRecords = value; } }

      public SoundRecordMetaBlock()
      {
        BlockTag = BlockTag.SoundRecords;
        _soundRecords = new List<SoundRecordInfo>();
      }
    }
  }
