using System;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    /// <summary>
    /// Marks a property that the JavaScript bridge shows as a Knockout observable which also
    /// sends the page's own changes back to .NET.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class KoObservableAttribute : Attribute
    {
        /// <summary>
        /// The object-literal entry for property value of the page object target, e.g.
        /// "Speed:ko.observable(0)" plus Subscribe output.
        /// </summary>
        public virtual string GetString(string value, string target)
        {
            return value + ":ko.observable(0)" + Subscribe(value, target) + ",\n";
        }

        /// <summary>
        /// Text that follows an observable and returns it, subscribed so that each new value goes
        /// to window.setProperty(value, target, newValue), which the bridge sends to .NET as
        /// "set_" + value. The Knockout extender doing this is defined on first use.
        /// </summary>
        public string Subscribe(string value, string target)
        {
            return ".extend((ko.extenders.setProperty = ko.extenders.setProperty || function(o, p){" +
                        "o.subscribe(function(v){ window.setProperty && window.setProperty(p.name, p.target, v); });" +
                        "return o;" +
                    "}, { setProperty: { name: '" + value + "', target: '" + target + "' } }))";
        }
    }
}
