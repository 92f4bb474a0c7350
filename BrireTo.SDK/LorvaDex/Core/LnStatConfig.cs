namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// The level range and resolution of the Ln statistics table. Bin 0 counts levels under the
    /// range, the last bin levels at or over it.
    /// </summary>
    public class LnStatConfig
    {
        public int BinsPerdB { get; }
        public float LowerdB { get; }
        public float UpperdB { get; }
        public int UnderBin => 0;
        public int OverBin => (int)((UpperdB - LowerdB) * BinsPerdB) + 1;

        /// <summary>
        /// The number of spectra (bands) that have an Ln table.
        /// </summary>
        public int NumSpectra { get; set; }

        public LnStatConfig(int binsPerdB, float lowerdB, float upperdB)
        {
            BinsPerdB = binsPerdB;
            LowerdB = lowerdB;
            UpperdB = upperdB;
        }

        public LnStatConfig(LnStatConfig_t config) : this(config.binsPerdB, config.lowerdB, config.upperdB) { }

        /// <summary>
        /// The upper level of a table with numBins bins after its under range bin; without
        /// excludesUnderBin the count holds the under range bin too.
        /// </summary>
        public float CalculateUpperdB(int numBins, bool excludesUnderBin)
        {
            return LowerdB + (float)(excludesUnderBin ? numBins : numBins - 1) / BinsPerdB;
        }

        /// <summary>
        /// The level with one decimal, or "&lt; LowerdB" / "&gt; UpperdB" outside the range.
        /// </summary>
        public string GetFormattedLevelWithinRange(float level)
        {
            if (level < LowerdB)
            {
                return $"< {LowerdB:F1}";
            }
            if (level >= UpperdB)
            {
                return $"> {UpperdB:F1}";
            }
            return $"{level:F1}";
        }
    }
}
