/*
 * Defines the chart metadata block, a list of ChartInfo entries tagged as chart info, where each
 * entry wraps one JSON object of chart data.
 */
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using OperationIdType = System.Int64;

namespace BrireTo.SDK.LorvaDex.MetaData
{
    public class ChartInfo : BrireTo.SDK.LorvaDex.Interface.IChartInfo
    {
        public JObject ChartData { get; set; }

        public ChartInfo(JObject newInfo)
        {
            // A null argument becomes an empty JObject, so ChartData is non-null right after
            // construction.
            ChartData = newInfo ?? new JObject();
        }
    }

    public class ChartMetaBlock : BrireTo.SDK.LorvaDex.Interface.IMetaBlock, IChartMetaBlock
    {
        public BlockTag BlockTag { get; set; }

        IList<ChartInfo> _charts;
        public IList<ChartInfo> Charts { get { return _charts; } set { _charts = value; } }

        public ChartMetaBlock()
        {
            BlockTag = BlockTag.ChartInfo;
            _charts = new List<ChartInfo>();
        }
    }
}
