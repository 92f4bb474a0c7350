using System;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// Instrument mode of the SLM settings block: InstrumentMode.data 1 is RT60 (SlmTranslator) and 2 is FFT (FftCore).
    /// </summary>
    public enum InstrumentMode
    {
        Slm = 0,
        RT60 = 1,
        Fft = 2
    }
}
