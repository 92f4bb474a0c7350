/*
 * Finds the largest enum value in T whose member carries attribute T2, and caches it per generic
 * instantiation in a static field shared by every caller.
 */
using System;
using System.Linq;
using System.Reflection;

namespace BrireTo.SDK.LorvaDex.Core {
    public static class HighestValue<T, T2> where T : struct, Enum where T2 : Attribute {
        private static T? s_value;

        public static T Get() {
            // A null cache runs the reflection scan; after that the stored value is returned.
            if (s_value == null) s_value = FindHighest();
            return s_value ?? default(T);
        }

        private static T FindHighest() {
            var tagetType = typeof(T);
            var results = from f in tagetType.GetFields()
                          where !f.IsSpecialName && f.GetCustomAttributes().Any(a => a is T2)
                          select (T)f.GetValue(null);
            var sorted = from v in results
                         orderby v
                         select v;
            // Values are ordered by the enum's underlying value; with no tagged member the result
            // is default(T).
            return sorted.LastOrDefault();
        }
    }
}
