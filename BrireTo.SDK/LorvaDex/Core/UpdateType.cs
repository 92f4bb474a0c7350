/*
 * What an update carries: Firmware (0, the default), Options (1) or IntEt (2).
 */
using System;

namespace BrireTo.SDK.LorvaDex.Core
{
    public enum UpdateType
    {
        Firmware,
        Options,
        IntEt
    }
}
