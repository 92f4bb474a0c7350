using System;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// Whether an RT60 measurement is the average or one sample (decay).
    /// </summary>
    public enum MeasureSubType
    {
        Average,
        Sample
    }
}
