using System.Collections.Generic;
using System.Linq;
using BrireTo.SDK.LorvaDex.Base;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using Xunit;

namespace BrireTo.SDK.Tests.Utilities
{
    public class TimeHistoryHelperTests
    {
        [Fact]
        public void AxisFillsPauseGapWithinLimitAndHeatMapsHoldEachBandSet()
        {
            // 1 s history: 0..9 s, a pause at 10 s, 14..25 s, then a stop at 25 s.
            var record = new SpartanRecord { ThPeriod = 1, TimeHistoryMetricFlags = TimeHistoryMetricFlags.Oba11 | TimeHistoryMetricFlags.Oba13 };
            var times = Enumerable.Range(0, 11).Concat(Enumerable.Range(14, 12)).Append(25).ToList();
            for (var i = 0; i < times.Count; i++)
            {
                var entry = new TimeHistoryEntry_t { Timestamp = (uint)times[i] };
                entry.Flags = i == 10 ? TimeHistoryFlags.PAUSED : i == times.Count - 1 ? TimeHistoryFlags.STOP : 0;
                for (var b = 0; b < 36; b++)
                {
                    entry.Oba13[b] = 20 + b + i;
                    if (b < 12)
                    {
                        entry.Oba11[b] = 30 + b + i;
                    }
                }
                record.TimeHistory.Add(entry);
            }
            var chart = new ChartDataInteropBase();

            new TimeHistoryHelper().PushSpartanTimeHistoryToHtml(record, chart, true);

            // 24 entries cap a gap at 24 * 0.125 * 1000 ms = 3 filler points from the pause's own
            // time; the trailing stop lands 1 ms after the entry before it.
            var expected = Enumerable.Range(0, 10).Concat(new[] { 10, 11, 12 }).Concat(Enumerable.Range(14, 12))
                .Select(s => s * 1000.0).Append(25001.0);
            Assert.Equal(expected, chart.Times);

            Assert.Equal(new[] { false, true }, chart.HeatMaps.Select(h => h.isOba13));
            Assert.Equal(new[] { 25, 25 }, chart.HeatMaps.Select(h => h.colCount));
            Assert.Equal(new[] { "ID_TH_OBALEQ11", "ID_TH_OBALEQ13" }, chart.HeatMaps.Select(h => h.key));
            Assert.Equal(25 * 12, chart.ObaData[0].Length);
            Assert.Equal(25 * 36, chart.ObaData[1].Length);
            // Column 10 is a filler; column 13 is entry 11 (14 s).
            Assert.All(chart.ObaData[0].Skip(10 * 12).Take(12), v => Assert.Equal(GalneRo.InvalidVal, v));
            Assert.Equal(record.TimeHistory[11].Oba11, chart.ObaData[0].Skip(13 * 12).Take(12));
            // One colour scale for all sets, from the entries on the axis (not the pause or stop).
            Assert.All(chart.HeatMaps, h => Assert.Equal((20.0, 20 + 35 + 22.0), (h.min, h.max)));
        }

        [Fact]
        public void HeatMapColumnsTakeTheTimeAxisStep()
        {
            // 61 axis points (a trailing stop) keep every 7th; the 60 columns must too.
            var chart = new ChartDataInteropBase();
            chart.AddTimes(Enumerable.Range(0, 61).Select(s => s * 1000.0).ToList(), 10);
            chart.AddOba(Enumerable.Range(0, 60).Select(c => (float)c).ToArray(), 0, 10, 1);
            Assert.Equal(chart.Times.Select(t => (float)(t / 1000)), chart.ObaData[0]);
        }
    }
}
