/*
 * A chart, held as its JSON data in a settable JObject.
 */
using Newtonsoft.Json.Linq;

namespace BrireTo.SDK.LorvaDex.Interface
{
    public interface IChartInfo
    {
        JObject ChartData { get; set; }
    }
}
