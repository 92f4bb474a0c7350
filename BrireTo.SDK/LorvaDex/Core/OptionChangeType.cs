using System;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// What changed in the options: General always, plus the folders whose option changed.
    /// </summary>
    [Flags]
    public enum OptionChangeType
    {
        General = 1,
        ConfigFolder = 2,
        DataFolder = 4
    }
}
