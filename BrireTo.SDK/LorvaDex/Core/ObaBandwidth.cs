using System;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Octave band width: 1 = 1/1, 2 = 1/3, 3 = both (SlmBlockParser ObaBandwidth.data).
    /// </summary>
    public enum ObaBandwidth
    {
        FullOctave = 1,
        ThirdOctave = 2,
        Both = 3
    }
}
