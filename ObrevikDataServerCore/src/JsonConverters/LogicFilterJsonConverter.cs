using Obrevik.DataServer.Core.Models.Select;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obrevik.DataServer.Core.JsonConverters
{
    /// <summary>
    /// A request's filter: an array of filters, read as an "and" group, or a group object
    /// {"type": "and" or "or", "value": [...]}.
    /// </summary>
    public class LogicFilterJsonConverter : JsonConverter<LogicFilter>
    {
        public override LogicFilter Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // A bare array is an "and" group; the reader already sits on StartArray, so
            // Deserialize consumes the whole array.
            if (reader.TokenType == JsonTokenType.StartArray)
            {
                return new LogicFilter("and") { Value = JsonSerializer.Deserialize<List<BaseFilter>>(ref reader, options) };
            }

            // A missing "type" keeps the constructor's default; DataSlice treats every Type but
            // "or" as "and".
            var filter = new LogicFilter();
            // Stops on the first token that is not a property name, the object's EndObject, which
            // is where Read must leave the reader.
            while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
            {
                string name = reader.GetString();
                // Moves onto the value, since GetString, Deserialize and Skip all start from its
                // first token.
                reader.Read();
                if (name == "type")
                {
                    filter.Type = reader.GetString();
                }
                else if (name == "value")
                {
                    filter.Value = JsonSerializer.Deserialize<List<BaseFilter>>(ref reader, options);
                }
                else
                {
                    reader.Skip();
                }
            }
            return filter;
        }

        public override void Write(Utf8JsonWriter writer, LogicFilter value, JsonSerializerOptions options)
        {
            writer.WriteStartObject();
            writer.WriteString("type", value.Type);
            writer.WritePropertyName("value");
            JsonSerializer.Serialize(writer, value.Value, options);
            writer.WriteEndObject();
        }
    }
}
