/*
 * Frequency weighting by position: A is 0, C is 1 and Z is 2.
 */
using System;

namespace BrireTo.SDK.LorvaDex.Core
{
    public enum WeightingNdx
    {
        A,
        C,
        Z
    }
}
