using System;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// When a known meter downloads. Default (0, the value of a new entry) defers to the global option.
    /// OnMeterConnect is the name MeterTypeExtensions uses for the same case.
    /// </summary>
    public enum DownloadEvent
    {
        Default = 0,
        ManualOnly = 1,
        Automatic = 2,
        OnMeterConnect = Default
    }
}
