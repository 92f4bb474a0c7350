namespace BrireTo.SDK.LorvaDex.Utilities
{
    /// <summary>
    /// The events found in the sound records of a record, the settings they were found with and
    /// the sums of their linear SEL values, over all events and over those above the fish
    /// threshold.
    /// </summary>
    public class MarineMammalsSummaryData
    {
        public int Count { get; set; }
        public int EventTriggerLevel { get; set; }
        public int PrePeakTime { get; set; }
        public int PostPeakTime { get; set; }
        public double MammalSelSummation { get; set; }
        public double FishSelSummation { get; set; }
    }
}
