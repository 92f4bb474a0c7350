/*
 * Attribute that links an enum member, method, property or field to a property name given as a
 * string.
 */
using System;

namespace BrireTo.SDK.LorvaDex.Core {
    [AttributeUsage(AttributeTargets.Enum | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field)]
    public class TimeHistDataItem : Attribute {
        public string PropertyName = "";

        public TimeHistDataItem(string propertyName) {
            PropertyName = propertyName;
        }
    }
}
