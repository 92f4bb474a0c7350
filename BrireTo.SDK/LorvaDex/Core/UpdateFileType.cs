/*
 * Kinds of update file, named as Firmware or Options members; Unknown is 0, the default, and the
 * rest count up from 1 in declared order.
 */
using System;

namespace BrireTo.SDK.LorvaDex.Core
{
    public enum UpdateFileType
    {
        Unknown,
        M831CFirmware,
        M730Firmware,
        Mx21Firmware,
        M831Firmware,
        CalSirenFirmware,
        LxTFirmware,
        Hvm200Firmware,
        Hvm100Firmware,
        IntEtFirmware,
        M831COptions,
        M730Options,
        M831Options,
        Mx21Options,
        LxTOptions,
        Hvm200Options
    }
}
