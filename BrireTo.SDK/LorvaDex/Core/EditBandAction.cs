/*
 * Band edit kind; Offset is 0, so it is the default.
 */
using System;

namespace BrireTo.SDK.LorvaDex.Core
{
    public enum EditBandAction
    {
        Offset,
        Remove
    }
}
