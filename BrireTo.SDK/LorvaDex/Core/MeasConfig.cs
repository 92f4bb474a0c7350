using System;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Dosimeter configuration selection, compared as int with Dos*ConfigSelect.
    /// </summary>
    public enum MeasConfig
    {
        Custom,
        PreWarnOSHA
    }
}
