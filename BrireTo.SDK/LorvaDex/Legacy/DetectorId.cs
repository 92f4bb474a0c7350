using System;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// Time weighting of the SLM's levels, in the order of DetectorNdx.
    /// </summary>
    public enum DetectorId
    {
        Slow,
        Fast,
        Impulse
    }
}
