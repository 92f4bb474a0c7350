  /*
   * Groups Rt60DecayInfo entries under the Rt60Decay block tag; the constructor sets that tag and
   * an empty Decays list, so entries can be added or the block serialized without a null check.
   */
  using System.Collections.Generic;
  using BrireTo.SDK.LorvaDex.Core;
  using BrireTo.SDK.LorvaDex.Interface;
  using BrireTo.SDK.LorvaDex.Legacy;

  namespace BrireTo.SDK.LorvaDex.MetaData
  {
    public class Rt60DecayMetaBlock : IMetaBlock, IRt60DecayMetaBlock
    {
      #region Public Properties

      public BlockTag BlockTag { get; set; }

      public List<Rt60DecayInfo> Decays { get; set; }

      #endregion // Public Properties

      #region Constructor(s)

      public Rt60DecayMetaBlock()
      {
        BlockTag = BlockTag.Rt60Decay;
        Decays = new List<Rt60DecayInfo>();
      }

      #endregion // Constructor(s)
    }
  }
