namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// The averaging period of a vibration meter's time history, stored as a byte of Setup_t; GetHvmAverageTime gives it in seconds.
    /// </summary>
    public enum IntervalTimeEnum
    {
        Sec1,
        Sec2,
        Sec5,
        Sec10,
        Sec20,
        Sec30,
        Min1,
        Min2,
        Min5,
        Min10,
        Min20,
        Min30,
        Hour1
    }
}
