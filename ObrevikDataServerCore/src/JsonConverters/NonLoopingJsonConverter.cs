using Obrevik.DataServer.Core.Models.Select;
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obrevik.DataServer.Core.JsonConverters
{
    /// <summary>
    /// Turns filters into text for response-cache keys. Every public property of a filter is
    /// written by name and handed back to the serializer, so only a filter's children, never the
    /// filter itself, come round to this converter again.
    /// </summary>
    public class NonLoopingJsonConverter : JsonConverterFactory
    {
        public override bool CanConvert(Type typeToConvert) => typeof(BaseFilter).IsAssignableFrom(typeToConvert);

        public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options) => new FilterPropertiesConverter();

        private class FilterPropertiesConverter : JsonConverter<BaseFilter>
        {
            public override bool CanConvert(Type typeToConvert) => typeof(BaseFilter).IsAssignableFrom(typeToConvert);

            public override BaseFilter Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            {
                throw new NotSupportedException("Filters are only written for cache keys");
            }

            public override void Write(Utf8JsonWriter writer, BaseFilter value, JsonSerializerOptions options)
            {
                writer.WriteStartObject();
                foreach (var property in value.GetType().GetProperties())
                {
                    writer.WritePropertyName(property.Name);
                    JsonSerializer.Serialize(writer, property.GetValue(value), property.PropertyType, options);
                }
                writer.WriteEndObject();
            }
        }
    }
}
