/*
 * A metadata block holding a settable list of ChartInfo charts.
 */
using System.Collections.Generic;
using BrireTo.SDK.LorvaDex.MetaData;

namespace BrireTo.SDK.LorvaDex.Interface
{
    public interface IChartMetaBlock
    {
        IList<ChartInfo> Charts { get; set; }
    }
}
