using System;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// Tonality standard of the FFT mode (MeasControls_t.Tonality_1996_2).
    /// </summary>
    public enum FftTonalityStandard
    {
        Tone1996_2 = 1
    }
}
