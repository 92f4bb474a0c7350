using System;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// Lines drawn over a decay: the Schroeder curve of each band (dB), and each band's regression
    /// lines as slope T20, intercept T20, slope T30, intercept T30.
    /// </summary>
    [Serializable]
    public struct Rt60CalcLines_t
    {
        public Rt60Samples_t[] schroederByFreq;
        public Rt60Samples_t[] regressionLineByFreq;
    }
}
