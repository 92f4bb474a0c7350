/*
 * Declares TimerMode, an enum with no named members; any int casts to it.
 */
using System;

namespace BrireTo.SDK.LorvaDex.Core
{
    public enum TimerMode
    {
    }
}
