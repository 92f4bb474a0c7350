using System;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Frequency weighting. The value indexes the detector array and the name is the key text.
    /// </summary>
    public enum SpartanWeighting
    {
        A,
        C,
        Z
    }
}
