/*
 * Serializes bools as the numbers 1 and 0. When reading, only a value whose text is "1" becomes
 * true, so 0, "true" or any other value reads as false.
 */
using Newtonsoft.Json;
using System;

namespace PRIBETIX.Domain.Models
{
    public class BoolConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteValue((bool)value ? 1 : 0);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // A JSON null gives a null reader.Value, so ToString throws here.
            return reader.Value.ToString() == "1";
        }

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(bool);
        }
    }
}
