using System;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Time weighting; the value indexes the detectors of DetectorTs_t, and 3 is linear (SpartanInterval).
    /// </summary>
    public enum DetectorSelect
    {
        Slow,
        Fast,
        Impulse,
        Linear
    }
}
