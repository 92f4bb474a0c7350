using System;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Virtual dosimeter index, 0 to 3.
    /// </summary>
    public enum DoseIdSpartan_t
    {
        Cfg1,
        Cfg2,
        Cfg3,
        Cfg4
    }
}
