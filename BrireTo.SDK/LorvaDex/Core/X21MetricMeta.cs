/*
 * Holds the layout and display data for one column entry: its length, column position, header,
 * metric id, units and flags. Column, MetricListIndex, ColumnCount, Adjustable and DataType remain
 * settable after construction, while the other properties are fixed.
 */
using System;

namespace BrireTo.SDK.LorvaDex.Core {
    public class X21MetricMeta {
        public uint Length { get; }

        public uint Column { get; set; }

        public string Header { get; }

        public bool IsMetric { get; }

        public MetricId Id { get; }

        /// <summary>
        /// Starts at -1 until a caller assigns an index.
        /// </summary>
        public int MetricListIndex { get; set; } = -1;

        public bool IsLinear { get; }

        public string Units { get; }

        public uint ColumnCount { get; set; }

        public bool Adjustable { get; set; }

        public Type DataType { get; set; }

        public X21MetricMeta(uint length, uint column, string header, MetricId id, bool isMetric, bool isLinear,
            string units, bool adjustable, Type dataType = null, uint columnCount = 1) {
            this.Length = length;
            this.Column = column;
            this.Header = header;
            this.Id = id;
            this.IsMetric = isMetric;
            this.IsLinear = isLinear;
            this.Units = units;
            this.ColumnCount = columnCount;
            // Without an explicit type, metrics default to float and non-metrics to string.
            this.DataType = dataType ?? (isMetric ? typeof(float) : typeof(string));
            this.Adjustable = adjustable;
        }

        public override string ToString() {
            // For example, header "LAeq" at column 3 with IsMetric true gives "LAeq @ 3 : True".
            return $"{Header} @ {Column} : {IsMetric}";
        }
    }
}
