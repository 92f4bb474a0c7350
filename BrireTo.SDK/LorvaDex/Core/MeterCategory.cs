using System;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Meter families read by GetMeterCategory; None is the default for members without an attribute.
    /// </summary>
    public enum MeterCategory
    {
        None,
        Slm,
        Dosimeter,
        SpartanSlm,
        Vibration,
        Calibrator,
        Pdr,
        DirectIo
    }
}
