using System;
using System.Collections.Generic;
using BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.SDK.LorvaDex.Base
{
    /// <summary>
    /// The data a chart page reads for one record: the time axis, the heat-map series and the
    /// band data of each series. Long histories are thinned to about the record's SkipThreshold
    /// points, taking every n-th point as SpartanRecord does for its history rows. A host that
    /// pushes the data to its page overrides the Add methods.
    /// </summary>
    public class ChartDataInteropBase
    {
        /// <summary>
        /// Time axis in milliseconds.
        /// </summary>
        public List<double> Times { get; } = new List<double>();
        public List<HeatSeries> HeatMaps { get; } = new List<HeatSeries>();
        /// <summary>
        /// Band data by series index, one column of bands per time point.
        /// </summary>
        public Dictionary<int, float[]> ObaData { get; } = new Dictionary<int, float[]>();
        private int _timesSkip;

        /// <summary>
        /// Step between the points kept: 1 up to skipThreshold points, else ceil(count /
        /// skipThreshold), e.g. 25000 points at a threshold of 10000 keep every 3rd.
        /// </summary>
        protected static int GetSkip(int count, int skipThreshold)
        {
            return skipThreshold > 0 && count > skipThreshold ? (int)Math.Ceiling((double)count / skipThreshold) : 1;
        }

        public virtual void AddTimes(List<double> times, int skipThreshold)
        {
            var skip = _timesSkip = GetSkip(times.Count, skipThreshold);
            for (var i = 0; i < times.Count; i += skip)
            {
                Times.Add(times[i]);
            }
        }

        public virtual void AddHeatMap(HeatSeries[] series)
        {
            HeatMaps.AddRange(series);
        }

        /// <summary>
        /// Keeps the band data of series index, freqs values per time point, thinned by the step
        /// AddTimes took (its own, before AddTimes); the series' column count follows the thinned data.
        /// </summary>
        public virtual void AddOba(float[] data, int index, int skipThreshold, int freqs)
        {
            var cols = data.Length / freqs;
            var skip = _timesSkip > 0 ? _timesSkip : GetSkip(cols, skipThreshold);
            var kept = new List<float>();
            for (var c = 0; c < cols; c += skip)
            {
                kept.AddRange(new ArraySegment<float>(data, c * freqs, freqs));
            }
            ObaData[index] = kept.ToArray();
            if (index < HeatMaps.Count)
            {
                HeatMaps[index].colCount = kept.Count / freqs;
            }
        }
    }
}
