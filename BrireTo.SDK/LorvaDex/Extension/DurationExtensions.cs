using System;

namespace BrireTo.SDK.LorvaDex.Extension
{
    public static class DurationExtensions
    {
        /// <summary>
        /// A duration in seconds as hours:minutes:seconds, or minutes:seconds with noHours; with
        /// under24 the hours are those within the day. includeDecimalPart adds the tenths, which
        /// whole seconds have none of.
        /// </summary>
        public static string GetFormattedDuration(this uint seconds, bool includeDecimalPart, bool noHours, bool under24)
        {
            TimeSpan span = TimeSpan.FromSeconds(seconds);
            string text = noHours
                ? $"{(int)span.TotalMinutes:00}:{span.Seconds:00}"
                : $"{(under24 ? span.Hours : (int)span.TotalHours):00}:{span.Minutes:00}:{span.Seconds:00}";
            return includeDecimalPart ? text + ".0" : text;
        }
    }
}
