using System;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// A dose exchange rate as the settings hold it once AdjustOddballSettings has run: its value
    /// in dB, from offset (3 dB) up.
    /// </summary>
    public enum ExchangeRateId_t
    {
        offset = 3,
        dose_ex_rate_3dB = 3,
        dose_ex_rate_4dB = 4,
        dose_ex_rate_5dB = 5,
        dose_ex_rate_6dB = 6
    }
}
