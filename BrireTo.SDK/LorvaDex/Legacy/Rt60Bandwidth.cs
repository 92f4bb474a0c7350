using System;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// Band width of the RT60 measurement: RT60_Bandwidth.data 2 is 1/3 octave (SlmBlockParser).
    /// </summary>
    public enum Rt60Bandwidth
    {
        Off = 0,
        FullOctave = 1,
        ThirdOctave = 2
    }
}
