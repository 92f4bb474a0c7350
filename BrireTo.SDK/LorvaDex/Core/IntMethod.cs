/*
 * An enum of two integration methods: None is 0, the default, and Single is 1.
 */
using System;

namespace BrireTo.SDK.LorvaDex.Core
{
    public enum IntMethod
    {
        None,
        Single
    }
}
