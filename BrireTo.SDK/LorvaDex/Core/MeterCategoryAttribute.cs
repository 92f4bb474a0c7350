/*
 * Stores one MeterCategory for the decorated element, exposed through the readonly Category field.
 */
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Core {
    public class MeterCategoryAttribute : System.Attribute {
        public readonly MeterCategory Category;

        public MeterCategoryAttribute(MeterCategory category) {
            Category = category;
        }
    }
}
