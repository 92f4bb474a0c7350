/*
 * Builds a target property's knockout declaration. Precision is always written; limits,
 * greaterThan and units are added only when set, followed by the base class's Subscribe output.
 */
using BrireTo.SDK.LorvaDex.Extension;
using Newtonsoft.Json;
using System.Globalization;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    public class KoObservableWithUnitsAttribute : KoObservableAttribute
    {
        public string units = "";
        public int precision = 1;
        public float greaterThan = float.PositiveInfinity;
        public string limitSource = "";

        public override string GetString(string value, string target)
        {
            // For example, "Speed" with precision 2 and units "km/h" gives
            // Speed:ko.observable(0).extend({ precision: 2, units: 'km/h' }).
            string fromAtt = string.Format("{0}:ko.observable(0).extend({{ precision: {1}", value, precision);
            if (!string.IsNullOrEmpty(limitSource))
            {
                fromAtt += ", limits: '" + limitSource + "'";
            }

            if(!float.IsInfinity(greaterThan))
            {
                // Infinity means no bound. InvariantCulture keeps the decimal point in 0.5.
                fromAtt += string.Format(CultureInfo.InvariantCulture, ", greaterThan: {0}", greaterThan);
            }

            if (!string.IsNullOrEmpty(units))
            {
                fromAtt += ", units: '" + units + "'";
            }
            return fromAtt + " })" + Subscribe(value, target) + ",\n";
        }
    }
}
