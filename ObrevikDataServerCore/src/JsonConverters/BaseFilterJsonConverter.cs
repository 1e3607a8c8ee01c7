using Obrevik.DataServer.Core.Models.Select;
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obrevik.DataServer.Core.JsonConverters
{
    /// <summary>
    /// An element of a filter group: a group again when it has a type and an array of children,
    /// otherwise a single-field filter.
    /// </summary>
    public class BaseFilterJsonConverter : JsonConverter<BaseFilter>
    {
        public override BaseFilter Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            using var document = JsonDocument.ParseValue(ref reader);
            var element = document.RootElement;
            if (element.TryGetProperty("type", out _) && element.TryGetProperty("value", out var children)
                && children.ValueKind == JsonValueKind.Array)
            {
                return element.Deserialize<LogicFilter>(options);
            }
            return element.Deserialize<Filter>(options);
        }

        /// <summary>
        /// Written as its own type, so a group goes to LogicFilterJsonConverter and a single
        /// filter is written property by property.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, BaseFilter value, JsonSerializerOptions options)
        {
            JsonSerializer.Serialize(writer, value, value.GetType(), options);
        }
    }
}
