using System;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Purchased options in Options[0]. Bits 1 and 2 are the SpartanOptionId bits.
    /// </summary>
    [Flags]
    public enum SpartanOption : uint
    {
        Community = 4,
        Rooms = 8,
        Dose = 16,
        Approval = 32
    }
}
