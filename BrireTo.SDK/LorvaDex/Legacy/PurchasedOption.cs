using System;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// Options of an SLM, as the purchased options of the data file header and the user's options
    /// mask hold them. Bit 32 enables time history (SlmBlockParser tests PurOptions &amp; 32).
    /// </summary>
    [Flags]
    public enum PurchasedOption : uint
    {
        Intervals = 4,
        Events = 8,
        Fst = 16,
        DataLogging = 32
    }
}
