/*
 * Writes set_IPAddr values to JSON as a set_String that holds the address in IPAddress text form
 * and keeps teds and flags. CanConvert accepts only the exact set_IPAddr type.
 */
using System;
using System.Net;
using Newtonsoft.Json;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    public class set_IPAddrConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // A value of any other runtime type produces no output.
            if (value.GetType() == typeof(set_IPAddr))
            {
                set_IPAddr ipData;
                ipData = (set_IPAddr)value;
                IPAddress ipObj = new IPAddress(ipData.data);
                set_String retString;
                retString.data = ipObj.ToString();
                retString.teds = ipData.teds;
                retString.flags = ipData.flags;
                // Passing the value through the serializer lets set_String's own contract or
                // converters decide the final JSON shape.
                serializer.Serialize(writer, retString);
            }
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            throw new NotImplementedException
                ("Not done yet");
        }

        public override bool CanConvert(Type objectType)
        {
            return typeof(set_IPAddr) == objectType;
        }
    }
}
