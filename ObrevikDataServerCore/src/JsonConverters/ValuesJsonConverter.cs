using Obrevik.DataServer.Core.Models.Select;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obrevik.DataServer.Core.JsonConverters
{
    /// <summary>
    /// A member or condition value: a string, a number, an array of either, or null for the null
    /// member.
    /// </summary>
    public class ValuesJsonConverter : JsonConverter<ValueObject>
    {
        /// <summary>
        /// JSON null is read as an empty ValueObject, so the converter is called for it too.
        /// </summary>
        public override bool HandleNull => true;

        public override ValueObject Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            switch (reader.TokenType)
            {
                case JsonTokenType.String:
                    return new ValueObject(reader.GetString());
                case JsonTokenType.Number:
                    return new ValueObject(reader.GetDouble());
                case JsonTokenType.StartArray:
                    // The first element decides the kind: a string makes every element a string,
                    // anything else makes every element a number. An empty array yields an empty
                    // number list.
                    reader.Read();
                    if (reader.TokenType == JsonTokenType.String)
                    {
                        var strings = new List<string>();
                        // The loop leaves the reader on EndArray, the last token of the value, as
                        // Read must.
                        for (; reader.TokenType != JsonTokenType.EndArray; reader.Read())
                        {
                            strings.Add(reader.GetString());
                        }
                        return new ValueObject(strings);
                    }
                    var numbers = new List<double?>();
                    for (; reader.TokenType != JsonTokenType.EndArray; reader.Read())
                    {
                        // Null entries are kept in number arrays, so [1, null, 3] gives three
                        // entries.
                        numbers.Add(reader.TokenType == JsonTokenType.Null ? null : reader.GetDouble());
                    }
                    return new ValueObject(numbers);
                default:
                    // A JSON null gives an empty ValueObject, which DataSlice matches against
                    // missing values.
                    return new ValueObject();
            }
        }

        public override void Write(Utf8JsonWriter writer, ValueObject value, JsonSerializerOptions options)
        {
            // The first set value wins, checked in this order; a null ValueObject is written as
            // JSON null.
            if (value?.StringValue != null)
            {
                writer.WriteStringValue(value.StringValue);
            }
            else if (value?.NumberValue != null)
            {
                writer.WriteNumberValue(value.NumberValue.Value);
            }
            else if (value?.ListStringValue != null)
            {
                JsonSerializer.Serialize(writer, value.ListStringValue, options);
            }
            else if (value?.ListNumberValue != null)
            {
                JsonSerializer.Serialize(writer, value.ListNumberValue, options);
            }
            else
            {
                writer.WriteNullValue();
            }
        }
    }
}
