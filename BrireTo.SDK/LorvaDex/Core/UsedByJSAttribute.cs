/*
 * Marker attribute for methods, allowed several times on one method and not inherited by
 * overrides.
 */
using System;

namespace BrireTo.SDK.LorvaDex.Core {
    [AttributeUsage(AttributeTargets.Method, Inherited = false, AllowMultiple = true)]
    public sealed class UsedByJSAttribute : Attribute {
        public UsedByJSAttribute() {
        }
    }
}
