/*
 * Detector index: Slow 0, Fast 1, Impulse 2. It is DetectorSelect without Linear.
 */
using System;

namespace BrireTo.SDK.LorvaDex.Core
{
    public enum DetectorNdx
    {
        Slow,
        Fast,
        Impulse
    }
}
