/*
 * Attributes that attach display metadata to enum members, methods, properties or fields.
 * DisplayStringAttribute pairs a string with a DisplayStringType that says which kind of string it
 * is. Its four subclasses only fix that type, so a lookup by the base attribute type also returns
 * them. Two separate boolean attributes mark a member for a linear graph or as adjustable in an
 * edit band, and both default to true.
 */
using System;

namespace BrireTo.SDK.LorvaDex.Core {
    /// <summary>
    /// AllowMultiple lets a member carry several display strings, each with its own Type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Enum | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = true)]
    public class DisplayStringAttribute : Attribute {
        public DisplayStringType Type;

        public string Name = "";

        /// <summary>
        /// With no arguments the attribute holds an empty name of type DisplayString.
        /// </summary>
        public DisplayStringAttribute(string name = "", DisplayStringType type = DisplayStringType.DisplayString) {
            this.Name = name;
            this.Type = type;
        }
    }

    /// <summary>
    /// These subclasses apply to fields only, and since AllowMultiple is not set, each may appear
    /// once per field.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class DefaultValueStringAttribute : DisplayStringAttribute {
        public DefaultValueStringAttribute(string value = "") : base(value, DisplayStringType.Default) {
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class LongDisplayStringAttribute : DisplayStringAttribute {
        public LongDisplayStringAttribute(string value = "") : base(value, DisplayStringType.LongDisplayString) {
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class ConnectionStringAttribute : DisplayStringAttribute {
        public ConnectionStringAttribute(string name = "") : base(name, DisplayStringType.ConnectionString) {
        }
    }

    [AttributeUsage(AttributeTargets.Enum | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field)]
    public class DisplayUnitsAttribute : DisplayStringAttribute {
        public DisplayUnitsAttribute(string units = "") : base(units, DisplayStringType.ScientificUnits) {
        }
    }

    [AttributeUsage(AttributeTargets.Enum | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field)]
    public class IncludeInLinearGraph : Attribute {
        /// <summary>
        /// Set to true when the attribute is applied without an argument.
        /// </summary>
        public bool Include = true;

        public IncludeInLinearGraph(bool include = true) {
            this.Include = include;
        }
    }

    [AttributeUsage(AttributeTargets.Enum | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field)]
    public class EditBandAdjustableAttribute : Attribute {
        public bool Adjustable = true;

        public EditBandAdjustableAttribute(bool adjustable = true) {
            this.Adjustable = adjustable;
        }
    }
}
