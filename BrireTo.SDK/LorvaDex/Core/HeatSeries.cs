/*
 * Public fields describing one series: min and max values, column count, name, key and the isOba13
 * flag.
 */
using System;

namespace BrireTo.SDK.LorvaDex.Core
{
    public class HeatSeries
    {
        public double min;
        public double max;
        public int colCount;
        public String name;
        public String key;
        public bool isOba13;
    }
}
