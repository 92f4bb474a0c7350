using System;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// How the SLM integrates its Leq: exponentially with the detector, or linearly.
    /// </summary>
    public enum IntegrationMethod
    {
        Exponential,
        Linear
    }
}
