using System;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// Kind of a time history item: a level, an LxT metric, a 1/1 or 1/3 octave spectrum, or a weather value.
    /// </summary>
    public enum THOptionType
    {
        dB,
        LxT,
        FullOctave,
        ThirdOctave,
        Weather
    }
}
