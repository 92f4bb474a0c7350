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

        public LnStatConfig(int binsPerdB, float lowerdB, float upperdB)
        {
            BinsPerdB = binsPerdB;
            LowerdB = lowerdB;
            UpperdB = upperdB;
        }

        public LnStatConfig(LnStatConfig_t config) : this(config.binsPerdB, config.lowerdB, config.upperdB) { }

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
