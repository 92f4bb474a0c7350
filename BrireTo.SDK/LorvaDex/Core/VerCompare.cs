/*
 * Ways to compare two versions; GreaterOrEqual is 0, the default value.
 */
using System;

namespace BrireTo.SDK.LorvaDex.Core
{
    public enum VerCompare
    {
        GreaterOrEqual,
        Greater,
        Same,
        LessOrEqual,
        Less
    }
}
