using System;

namespace BrireTo.SDK.LorvaDex.Core {
    /// <summary>
    /// This attribute is used to order Metrics by Column
    /// </summary>
    [AttributeUsage(AttributeTargets.Enum | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = true)]
    public class ColumnOrderAttribute : Attribute {
        /// <summary>
        /// A member may carry several of these, one per file version, because AllowMultiple is set.
        /// </summary>
        public readonly UInt32 Column;
        /// <summary>
        /// Zero, the default, means the column applies from the oldest version onward.
        /// </summary>
        public readonly UInt32 FileVersion;

        /// <summary>
        /// This attribute is used to order Metrics by Column
        /// </summary>
        /// <param name="column">Column number</param>
        /// <param name="version">Oldest version this applies to</param>
        public ColumnOrderAttribute(uint column, uint version = 0) {
            Column = column;
            FileVersion = version;
        }
    }
}
