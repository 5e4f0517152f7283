/*
 * Json.NET converter for bool that writes 1 or 0 and reads leniently: null, "false" in any letter
 * case, or "0" give false, and every other value gives true.
 */
using Newtonsoft.Json;
using System;

namespace FastAuthSDK.Json
{
    class BoolConverter : Newtonsoft.Json.JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteValue((bool)value ? 1 : 0);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // For example "FALSE" and the number 0 read as false, while "no" or 2 read as true.
            if (reader.Value == null || reader.Value.ToString().ToLower().Equals("false") || reader.Value.ToString().Equals("0"))
                return false;
            return true;
        }

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(bool);
        }
    }
}
