using System;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Identifies a time history column. MapMetricData sorts the columns by this value and the row parser reads
    /// the Int16 metrics in that order, so the values follow the on-disk order: flag bank 1 bits 0..31, then
    /// bank 2, then the columns that have no flag bit.
    /// </summary>
    public enum MetricId
    {
        LAeq = 0,
        LCeq = 1,
        LASmax = 2,
        LAFmax = 3,
        LCpeak = 4,
        LZpeak = 5,
        TWA3 = 6,
        TWA5 = 7,
        LASmin = 8,
        LAFmin = 9,
        LAImin = 10,
        LAImax = 11,
        LApeak = 12,
        LCSmin = 13,
        LCSmax = 14,
        LCFmin = 15,
        LCFmax = 16,
        LCImin = 17,
        LCImax = 18,
        LZeq = 19,
        IntTemp = 20,
        GaugeTemp = 21,
        BattVolt = 22,
        BattPercent = 23,
        AvgCurrent = 24,
        EstTime = 25,
        FullOba = 26,
        ThirdOba = 27,
        FullObaMin = 28,
        FullObaMax = 29,
        ThirdObaMin = 30,
        ThirdObaMax = 31,
        LZSmin = 32,
        LZSmax = 33,
        LZFmin = 34,
        LZFmax = 35,
        LZImin = 36,
        LZImax = 37,
        ExtVolts = 38,
        PwrSource = 39,
        Tms = 40,
        Overload = 41,
        Invalid = 42
    }
}
