using System;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// A setting of the SLM settings block, kept as the meter's stored value.
    /// </summary>
    public enum Rt60SamplePeriod
    {
    }
}
