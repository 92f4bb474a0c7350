/*
 * Turns a Spartan record's time history into chart data: millisecond timestamps for the x axis
 * and, on request, octave-band heatmaps. PushSpartanTimeHistoryToHtml walks the entries once and
 * builds two lists. The first is the x times. The second is a list of entry indexes in which -1
 * marks filler points spread across stop or pause gaps. That index list goes to every BuildOba
 * call. One min/max pair is shared by all the heatmap sets built from it. InsertObaData then
 * registers all heat series on the chart before adding each set's data.
 */
using System;
using System.Collections.Generic;
using BrireTo.SDK.LorvaDex.Base;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    public partial class TimeHistoryHelper
    {
        /// <summary>
        /// Twelve octave-band labels. The array length is the number of rows per column in a 1/1
        /// heatmap.
        /// </summary>
        public readonly string[] FullFreqs = new[] { "8", "16", "31.5", "63", "125", "250", "500", "1k", "2k", "4k", "8k", "16k" };
        /// <summary>
        /// Thirty-six third-octave labels, padded with HTML non-breaking spaces so they line up in
        /// HTML output. The array length is the number of rows per column in a 1/3 heatmap.
        /// </summary>
        public readonly string[] ThirdFreqs = new[] { "&nbsp;&nbsp;6.3", "&nbsp;&nbsp;&nbsp;8", "&nbsp;&nbsp;10", "&nbsp;12.5", "&nbsp;&nbsp;16", "&nbsp;&nbsp;20", "&nbsp;&nbsp;25", "&nbsp;31.5", "&nbsp;&nbsp;40", "&nbsp;&nbsp;50", "&nbsp;&nbsp;63", "&nbsp;&nbsp;80", "&nbsp;100", "&nbsp;125", "&nbsp;160", "&nbsp;200", "&nbsp;250", "&nbsp;315", "&nbsp;400", "&nbsp;500", "&nbsp;630", "&nbsp;800", "&nbsp;&nbsp;1k", "1.25k", "&nbsp;1.6k", "&nbsp;&nbsp;2k", "&nbsp;2.5k", "3.15k", "&nbsp;&nbsp;4k", "&nbsp;&nbsp;5k", "&nbsp;6.3k", "&nbsp;&nbsp;8k", "&nbsp;10k", "12.5k", "&nbsp;16k", "&nbsp;20k" };

        public void PushSpartanTimeHistoryToHtml(SpartanRecord spartanRecord, ChartDataInteropBase chartData, bool includeHeatmaps)
        {
            var timeHistoryEntries = spartanRecord?.TimeHistory;

            if (timeHistoryEntries != null && timeHistoryEntries.Count > 0)
            {
                var recordPeriod = spartanRecord.GetTimeHistoryPeriod();
                double msPerHistory = recordPeriod * GalneRo.MilliPerSecond;
                // The skip limit is one eighth of the recording's nominal span in ms. For example,
                // 800 entries with msPerHistory 1000 give 800 * 0.125 * 1000 = 100000.
                var skipLimit = (int)(timeHistoryEntries.Count * 0.125 * msPerHistory);

                var x = new List<double>();
                var ii = new List<int>();
                for (var i = 0; i < timeHistoryEntries.Count; i++)
                {
                    var th = timeHistoryEntries[i];
                    // A stop or pause entry adds gap filler points instead of a normal point.
                    if (th.Flags.HasFlag(TimeHistoryFlags.STOP) || th.Flags.HasFlag(TimeHistoryFlags.PAUSED))
                    {
                        if (timeHistoryEntries.Count > i + 1)
                        {
                            // Null parts of the timestamp collapse to 0 through GetValueOrDefault.
                            var time0 = (long) (th.Timestamp * (double) GalneRo.MilliPerSecond +
                                                th.Tms).GetValueOrDefault();
                            var time1 = (long) (timeHistoryEntries[i + 1].Timestamp *
                                                (double) GalneRo.MilliPerSecond +
                                                timeHistoryEntries[i + 1].Tms).GetValueOrDefault();
                            // The gap to the next entry is capped at the skip limit, divided by
                            // the period, rounded, and held to at least 1. For example, a 5000 ms
                            // gap at 1000 ms gives 5 points. A 300000 ms gap with limit 100000
                            // gives 100 points. A zero or negative gap gives 1 point.
                            var dt = Math.Max(1, (long) Math.Round(Math.Min(skipLimit, time1 - time0) / msPerHistory));

                            for (var j = 0; j < dt; j++)
                            {
                                x.Add(((th.Timestamp + (double) recordPeriod * j) * GalneRo.MilliPerSecond +
                                        th.Tms).GetValueOrDefault());
                                // -1 marks a point that has no time history entry behind it.
                                ii.Add(-1);
                            }
                        }
                        else
                        {
                            // A stop or pause as the last entry adds one x point but no index.
                            var t = (th.Timestamp*(double) GalneRo.MilliPerSecond + th.Tms).GetValueOrDefault();
                            var newT = t;
                            if (i > 0)
                            {
                                // If this time is not after the previous entry's time, it is moved
                                // to the previous time plus 1 ms so x keeps rising.
                                if (t <= (newT = (timeHistoryEntries[i - 1].Timestamp * (double) GalneRo.MilliPerSecond + timeHistoryEntries[i - 1].Tms).GetValueOrDefault()))
                                {
                                    t = newT + 1;
                                }
                            }
                            x.Add(t);
                        }
                    }
                    else
                    {
                        ii.Add(i);
                        x.Add((th.Timestamp * (double) GalneRo.MilliPerSecond + th.Tms).GetValueOrDefault());
                    }
                }
                // The x list is handed over together with the record's skip threshold.
                chartData?.AddTimes(x, spartanRecord.SkipThreshold);

                // Heatmaps are built only when the 1/1 or 1/3 Leq flag is set. The min and max
                // flags alone do not start them.
                if (includeHeatmaps && (spartanRecord.TimeHistoryMetricFlags & (TimeHistoryMetricFlags.Oba11 | TimeHistoryMetricFlags.Oba13)) != 0)
                {
                    var labels = new List<string>();
                    var keys = new List<string>();
                    var dataList = new List<float[]>();

                    // Counts the 1/1 sets. All of them are added before any 1/3 set, and
                    // InsertObaData depends on that order to tell the two kinds apart by index.
                    var numObaSetsOct11 = 0;
                    // Starts at the infinities and is passed by ref through every BuildOba call,
                    // then given to every heat series, so all sets share one range.
                    var min = float.PositiveInfinity;
                    var max = float.NegativeInfinity;
                    if (spartanRecord.TimeHistoryMetricFlags.HasFlag(TimeHistoryMetricFlags.Oba11))
                    {
                        labels.Add(
                            $"OBA 1/1 L<sub>{spartanRecord.MeasSettings.OBAFreqWeight.GetDisplayString(true)}eq</sub>");
                        keys.Add("ID_TH_OBALEQ11");
                        numObaSetsOct11++;
                        var dataFullEq11 = BuildOba(timeHistoryEntries, th => th.Oba11, SpartanConstants.Num821OctaveBins,
                            ref min, ref max, ii);

                        dataList.Add(dataFullEq11);
                    }

                    if (spartanRecord.TimeHistoryMetricFlags.HasFlag(TimeHistoryMetricFlags.ObaOctaveMin))
                    {
                        labels.Add(
                            $"OBA 1/1 L<sub>{spartanRecord.MeasSettings.OBAFreqWeight.GetDisplayString(true)}{spartanRecord.MeasSettings.OBATimeWeight.GetShortDisplayString(true)}min</sub>");
                        keys.Add("ID_TH_OBAMIN11");
                        numObaSetsOct11++;
                        var dataOctMin = BuildOba(timeHistoryEntries, th => th.ObaOctaveMin, SpartanConstants.Num821OctaveBins, ref min, ref max, ii);
                        dataList.Add(dataOctMin);
                    }

                    if (spartanRecord.TimeHistoryMetricFlags.HasFlag(TimeHistoryMetricFlags.ObaOctaveMax))
                    {
                        labels.Add(
                            $"OBA 1/1 L<sub>{spartanRecord.MeasSettings.OBAFreqWeight.GetDisplayString(true)}{spartanRecord.MeasSettings.OBATimeWeight.GetShortDisplayString(true)}max</sub>");
                        keys.Add("ID_TH_OBAMAX11");
                        numObaSetsOct11++;
                        var dataOctMax = BuildOba(timeHistoryEntries, th => th.ObaOctaveMax, SpartanConstants.Num821OctaveBins, ref min, ref max, ii);
                        dataList.Add(dataOctMax);
                    }

                    // Third-octave sets are not counted in numObaSetsOct11.
                    if (spartanRecord.TimeHistoryMetricFlags.HasFlag(TimeHistoryMetricFlags.Oba13))
                    {
                        labels.Add(
                            $"OBA 1/3 L<sub>{spartanRecord.MeasSettings.OBAFreqWeight.GetDisplayString(true)}eq</sub>");
                        keys.Add("ID_TH_OBALEQ13");
                        var dataThirdEq = BuildOba(timeHistoryEntries, th => th.Oba13, SpartanConstants.Num821ThirdBins,
                            ref min, ref max, ii);
                        dataList.Add(dataThirdEq);
                    }

                    if (spartanRecord.TimeHistoryMetricFlags.HasFlag(TimeHistoryMetricFlags.ObaThirdMin))
                    {
                        labels.Add(
                            $"OBA 1/3 L<sub>{spartanRecord.MeasSettings.OBAFreqWeight.GetDisplayString(true)}{spartanRecord.MeasSettings.OBATimeWeight.GetShortDisplayString(true)}min</sub>");
                        keys.Add("ID_TH_OBAMIN13");
                        var dataThirdMin = BuildOba(timeHistoryEntries, th => th.ObaThirdMin, SpartanConstants.Num821ThirdBins, ref min, ref max, ii);
                        dataList.Add(dataThirdMin);
                    }

                    if (spartanRecord.TimeHistoryMetricFlags.HasFlag(TimeHistoryMetricFlags.ObaThirdMax))
                    {
                        labels.Add(
                            $"OBA 1/3 L<sub>{spartanRecord.MeasSettings.OBAFreqWeight.GetDisplayString(true)}{spartanRecord.MeasSettings.OBATimeWeight.GetShortDisplayString(true)}max</sub>");
                        keys.Add("ID_TH_OBAMAX13");
                        var dataThirdMax = BuildOba(timeHistoryEntries, th => th.ObaThirdMax, SpartanConstants.Num821ThirdBins, ref min, ref max, ii);
                        dataList.Add(dataThirdMax);
                    }

                    InsertObaData(chartData, spartanRecord, labels, keys, numObaSetsOct11, dataList.Count, min, max, dataList.ToArray());
                }
            }
        }

        /// <summary>
        /// Each set whose index is below oba11SetCount is treated as 1/1 with 12 rows, and the rest
        /// as 1/3 with 36 rows. Column count is the data length divided by the row count: 1200
        /// values in a 1/1 set give 100 columns. The heatData, labels and keys arrays must each
        /// hold at least numObas items.
        /// </summary>
        public void InsertObaData(ChartDataInteropBase chartData, ILDRecord rec, IList<string> labels, IList<string> keys, int oba11SetCount, int numObas, double min, double max, float[][] heatData)
        {
            var freqsObs = FullFreqs.Length;
            var heatSeries = new HeatSeries[numObas];

            int i;
            for (i = 0; i < numObas; i++)
            {
                // Once the index passes the 1/1 sets, the row count stays at the third-octave
                // size.
                if (i >= oba11SetCount)
                {
                    freqsObs = ThirdFreqs.Length;
                }
                heatSeries[i] = new HeatSeries
                {
                    min = min,
                    max = max,
                    colCount = heatData[i].Length / freqsObs,
                    name = labels[i],
                    key = keys[i],
                    isOba13 = i >= oba11SetCount
                };
            }
            // All series are registered before any data is added.
            chartData?.AddHeatMap(heatSeries);

            var skipThreshold = rec.SkipThreshold;

            for (i = 0; i < numObas; i++)
            {
                // Each set's data goes in under its index, with the row count matching its kind.
                chartData?.AddOba(heatData[i], i, skipThreshold, heatSeries[i].isOba13 ? ThirdFreqs.Length : FullFreqs.Length);
            }
        }
    }
}
