/*
 * A three-valued answer: No (0, the default), Yes (1) or Maybe (2).
 */
using System;

namespace BrireTo.SDK.LorvaDex.Core
{
    public enum TriState
    {
        No,
        Yes,
        Maybe
    }
}
