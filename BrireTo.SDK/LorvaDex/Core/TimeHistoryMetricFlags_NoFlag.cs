using System;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Time history columns that have no bit in the file: MapMetricData adds them as non-metric columns
    /// (Overload always, Tms with TMS, PwrSrc and Invalid from v4, Bump and Motion before v3).
    /// </summary>
    [Flags]
    public enum TimeHistoryMetricFlags_NoFlag : uint
    {
        [DisplayString("TMS")]
        [IncludeInLinearGraph(false)]
        [EditBandAdjustable(false)]
        [ColumnOrder(30)]
        [MetricId(MetricId.Tms)]
        Tms = 1u << 0,
        [DisplayString("GIDS_powerSource")]
        [IncludeInLinearGraph(false)]
        [EditBandAdjustable(false)]
        [ColumnOrder(41)]
        [MetricId(MetricId.PwrSource)]
        [DataType(typeof(string))]
        PwrSrc = 1u << 1,
        [DisplayString("GIDS_overload")]
        [IncludeInLinearGraph(false)]
        [EditBandAdjustable(false)]
        [ColumnOrder(42)]
        [MetricId(MetricId.Overload)]
        [DataType(typeof(string))]
        Overload = 1u << 2,
        [DisplayString("GIDS_invalid")]
        [IncludeInLinearGraph(false)]
        [EditBandAdjustable(false)]
        [ColumnOrder(43)]
        [MetricId(MetricId.Invalid)]
        [DataType(typeof(string))]
        Invalid = 1u << 3,
        [DisplayString("GIDS_bump")]
        [IncludeInLinearGraph(false)]
        [EditBandAdjustable(false)]
        [ColumnOrder(44)]
        [DataType(typeof(string))]
        Bump = 1u << 4,
        [DisplayString("GIDS_motion")]
        [IncludeInLinearGraph(false)]
        [EditBandAdjustable(false)]
        [ColumnOrder(45)]
        [DataType(typeof(string))]
        Motion = 1u << 5
    }
}
