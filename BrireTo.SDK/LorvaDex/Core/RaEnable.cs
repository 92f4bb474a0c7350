using System;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Room acoustics enables: bit 0 rooms, bit 1 NC, bit 2 RC, bit 3 NR (SpartanRecord.3.cs).
    /// </summary>
    [Flags]
    public enum RaEnable : uint
    {
        Ra = 1,
        Nc = 2,
        Rc = 4,
        Nr = 8
    }
}
