using System;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Section tag with the 730000000 offset removed; only used for display in the header ToString methods.
    /// </summary>
    public enum FileTagSpartan
    {
    }
}
