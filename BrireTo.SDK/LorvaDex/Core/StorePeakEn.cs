namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Whether a vibration meter stores a peak beside each rms value of its time history.
    /// </summary>
    public enum StorePeakEn
    {
        Off,
        Peak
    }
}
