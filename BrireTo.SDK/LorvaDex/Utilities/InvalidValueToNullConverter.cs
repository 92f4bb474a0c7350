using System;
using Newtonsoft.Json;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    /// <summary>
    /// Writes a float equal to the invalid value as null and reads null back as that value.
    /// </summary>
    public class InvalidValueToNullConverter : JsonConverter<float>
    {
        private readonly float _invalidValue;

        public InvalidValueToNullConverter(float invalidValue)
        {
            _invalidValue = invalidValue;
        }

        public override float ReadJson(JsonReader reader, Type objectType, float existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            // Numbers are read with the invariant culture, so the decimal separator never depends
            // on the machine.
            return reader.Value == null ? _invalidValue : Convert.ToSingle(reader.Value, System.Globalization.CultureInfo.InvariantCulture);
        }

        public override void WriteJson(JsonWriter writer, float value, JsonSerializer serializer)
        {
            // Compared with ==, so a NaN invalid value never matches and NaN is never written as
            // null.
            if (value == _invalidValue)
            {
                writer.WriteNull();
            }
            else
            {
                writer.WriteValue(value);
            }
        }
    }
}
