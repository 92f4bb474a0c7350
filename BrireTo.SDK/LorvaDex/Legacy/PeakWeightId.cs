using System;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// Frequency weighting of the SLM's peak level.
    /// </summary>
    public enum PeakWeightId
    {
        A,
        C,
        Z
    }
}
