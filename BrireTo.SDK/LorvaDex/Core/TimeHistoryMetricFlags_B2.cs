/*
 * Second bank of time history metric enable bits, the type of the block overheads'
 * metricEnabledFlags2. Each bit is one column, with its text, units, graph and band-edit
 * inclusion, column position and metric id as attributes.
 */
using System;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Bank 2 of the time history metric flags.
    /// </summary>
    [Flags]
    [TimeHistoryFlagsBank(2)]
    public enum TimeHistoryMetricFlags_B2 : uint
    {
        None = 0u,
        /// <summary>
        /// Column order puts each max before its min: LZSmax 19, LZSmin 20, up to LZImax 23, LZImin
        /// 24.
        /// </summary>
        [DisplayString("LZSmin")]
        [DisplayUnits("dB")]
        [IncludeInLinearGraph(true)]
        [EditBandAdjustable(true)]
        [ColumnOrder(20)]
        [MetricId(MetricId.LZSmin)]
        LZSmin = 1u << 0,
        [DisplayString("LZSmax")]
        [DisplayUnits("dB")]
        [IncludeInLinearGraph(true)]
        [EditBandAdjustable(true)]
        [ColumnOrder(19)]
        [MetricId(MetricId.LZSmax)]
        LZSmax = 1u << 1,
        [DisplayString("LZFmin")]
        [DisplayUnits("dB")]
        [IncludeInLinearGraph(true)]
        [EditBandAdjustable(true)]
        [ColumnOrder(22)]
        [MetricId(MetricId.LZFmin)]
        LZFmin = 1u << 2,
        [DisplayString("LZFmax")]
        [DisplayUnits("dB")]
        [IncludeInLinearGraph(true)]
        [EditBandAdjustable(true)]
        [ColumnOrder(21)]
        [MetricId(MetricId.LZFmax)]
        LZFmax = 1u << 3,
        [DisplayString("LZImin")]
        [DisplayUnits("dB")]
        [IncludeInLinearGraph(true)]
        [EditBandAdjustable(true)]
        [ColumnOrder(24)]
        [MetricId(MetricId.LZImin)]
        LZImin = 1u << 4,
        [DisplayString("LZImax")]
        [DisplayUnits("dB")]
        [IncludeInLinearGraph(true)]
        [EditBandAdjustable(true)]
        [ColumnOrder(23)]
        [MetricId(MetricId.LZImax)]
        LZImax = 1u << 5,
        /// <summary>
        /// The only bank 2 bit in volts, kept out of the linear graph and band adjustment, at
        /// column 38.
        /// </summary>
        [DisplayString("GIDS_externalVoltage")]
        [DisplayUnits("V")]
        [IncludeInLinearGraph(false)]
        [EditBandAdjustable(false)]
        [ColumnOrder(38)]
        [MetricId(MetricId.ExtVolts)]
        ExtVolts = 1u << 6,
        /// <summary>
        /// All seven bits, 0x7F; a bit missing from this OR is not in the mask.
        /// </summary>
        MeasurementMetrics = LZSmin | LZSmax | LZFmin | LZFmax | LZImin | LZImax | ExtVolts
    }
}
