/*
 * Serializes a SubStream as a short text summary of its Length and Offset, for example Length:
 * 512, Offset: 0, Data is not included here., and writes none of its bytes.
 */
using System;

using Newtonsoft.Json;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    public class SubStreamConverter : JsonConverter<SubStream>
    {
        public override SubStream ReadJson(JsonReader reader, Type objectType, SubStream existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            throw new NotImplementedException();
        }

        public override void WriteJson(JsonWriter writer, SubStream value, JsonSerializer serializer)
        {
            writer.WriteValue(string.Format("Length: {0}, Offset: {1}, Data is not included here.", value.Length, value.Offset));
        }
    }
}
