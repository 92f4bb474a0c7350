/*
 * The kind of calibration: a normal one (0) or a calibration check (1).
 */
using System;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    public enum CalibrationType
    {
        Normal,
        CalCheck
    }
}
