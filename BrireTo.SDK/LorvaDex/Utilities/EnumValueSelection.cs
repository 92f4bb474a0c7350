using System;
using BrireTo.SDK.LorvaDex.Extension;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    /// <summary>
    /// An enum value with the name to show for it, e.g. one entry of a combo box.
    /// </summary>
    public class EnumValueSelection<T> where T : Enum
    {
        public EnumValueSelection(T value)
        {
            Value = value;
        }

        public T Value { get; }

        /// <summary>
        /// The localized display string of the value, or its field name when it has none.
        /// </summary>
        public virtual string Name => Value.GetLocalizedDisplayString();
    }
}
