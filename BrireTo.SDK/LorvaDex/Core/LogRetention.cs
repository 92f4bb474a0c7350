namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// How long log files are kept, in months (the option Logging/PurgeAgeMonths, at most 12).
    /// </summary>
    [DisplayUnits("months")]
    public enum LogRetention
    {
        OneMonth = 1,
        ThreeMonths = 3,
        SixMonths = 6,
        TwelveMonths = 12
    }
}
