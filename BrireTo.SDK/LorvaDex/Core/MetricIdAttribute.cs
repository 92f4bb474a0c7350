/*
 * Tags an enum, method, property or field with a MetricId; AllowMultiple lets one member carry
 * several ids.
 */
using System;

namespace BrireTo.SDK.LorvaDex.Core {
    [AttributeUsage(AttributeTargets.Enum | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = true)]
    public class MetricIdAttribute : Attribute {
        public readonly MetricId MetricId;

        public MetricIdAttribute(MetricId metricId) {
            MetricId = metricId;
        }
    }
}
