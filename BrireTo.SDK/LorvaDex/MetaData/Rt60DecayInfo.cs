  /*
   * Pairs an integer decay index, WhichDecay, with an Excluded flag; the parameterless constructor
   * chains to the two-argument one with 0 and false, so a default entry is decay 0, not excluded.
   */
  using BrireTo.SDK.LorvaDex.Core;
  using BrireTo.SDK.LorvaDex.Interface;
  using BrireTo.SDK.LorvaDex.Legacy;

  namespace BrireTo.SDK.LorvaDex.MetaData
  {
    public class Rt60DecayInfo : IRt60DecayInfo
    {
      #region Public Properties

      public int WhichDecay { get; set; }
      public bool Excluded { get; set; }

      #endregion // Public Properties

      #region Constructor(s)

      public Rt60DecayInfo() : this(0, false)
      { }

      public Rt60DecayInfo(int whichDecay, bool excluded)
      {
        WhichDecay = whichDecay;
        Excluded = excluded;
      }

      #endregion // Constructor(s)
    }
  }
