using System;
using System.Collections.Generic;
using BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    public partial class TimeHistoryHelper
    {
        /// <summary>
        /// One column of bins band values per time point of ii, the selected array of entry ii[k].
        /// A filler point (-1) or an entry without the array gets GalneRo.InvalidVal in every bin.
        /// min and max widen over the values that are not invalid.
        /// </summary>
        private float[] BuildOba(IList<TimeHistoryEntry_t> entries, Func<TimeHistoryEntry_t, float[]> select, int bins, ref float min, ref float max, List<int> ii)
        {
            var data = new float[ii.Count * bins];
            for (var col = 0; col < ii.Count; col++)
            {
                var values = ii[col] >= 0 ? select(entries[ii[col]]) : null;
                for (var b = 0; b < bins; b++)
                {
                    var v = values != null && b < values.Length ? values[b] : GalneRo.InvalidVal;
                    data[col * bins + b] = v;
                    if (v != GalneRo.InvalidVal)
                    {
                        min = Math.Min(min, v);
                        max = Math.Max(max, v);
                    }
                }
            }
            return data;
        }
    }
}
