using System;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Option bits OR-ed into Options[0].
    /// </summary>
    public enum SpartanOptionId : uint
    {
        OBARecording = 1,
        EventSoundRecording = 2
    }
}
