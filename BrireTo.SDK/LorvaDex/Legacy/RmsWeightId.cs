using System;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// Frequency weighting of the SLM's RMS levels.
    /// </summary>
    public enum RmsWeightId
    {
        A,
        C,
        Z
    }
}
