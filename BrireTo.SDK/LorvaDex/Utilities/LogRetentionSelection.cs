/*
 * Wraps a LogRetention value as a selectable item whose display name carries the value's localized
 * units.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    public class LogRetentionSelection : EnumValueSelection<LogRetention>
    {
        readonly string _name;

        public LogRetentionSelection(LogRetention value, string name = null) : base(value)
        {
            _name = name;
        }

        /// <summary>
        /// Without a given name, the enum's integer value stands before the localized units.
        /// </summary>
        public override string Name => (_name ?? ((int)(Value)).ToString()) + " " + Value.GetLocalizedUnits();
    }
}
