using System;
using System.Collections.Generic;
using System.Linq;

namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// Marks a record member as a metric that can be displayed, for the modes given, or for every
    /// mode when none is given.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Method, AllowMultiple = false)]
    public class DisplayableMetricAttribute : Attribute
    {
        private readonly object[] _modes;

        public DisplayableMetricAttribute(params object[] modes)
        {
            _modes = modes;
        }

        public IEnumerable<T> GetModes<T>()
        {
            return _modes?.OfType<T>();
        }
    }
}
