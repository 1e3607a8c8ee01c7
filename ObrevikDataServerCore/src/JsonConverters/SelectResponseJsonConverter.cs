using Obrevik.DataServer.Core.Models.Select;
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obrevik.DataServer.Core.JsonConverters
{
    /// <summary>
    /// Writes the parts of a select page that are set (fields, hits, aggs), then the page figures.
    /// A value that is not a finite number is written as null.
    /// </summary>
    public class SelectResponseJsonConverter : JsonConverter<SelectResponse>
    {
        public override SelectResponse Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            throw new NotSupportedException("Select responses are only written");
        }

        public override void Write(Utf8JsonWriter writer, SelectResponse value, JsonSerializerOptions options)
        {
            writer.WriteStartObject();
            // A part that is null is left out entirely, not written as null, so a client finds the
            // key missing.
            if (value.Fields != null)
            {
                writer.WriteStartArray("fields");
                foreach (var field in value.Fields)
                {
                    writer.WriteStartObject();
                    // Only each field's uniqueName is written.
                    writer.WriteString("uniqueName", field.UniqueName);
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
            }
            if (value.Hits != null)
            {
                writer.WritePropertyName("hits");
                JsonSerializer.Serialize(writer, value.Hits, options);
            }
            if (value.Aggs != null)
            {
                writer.WriteStartArray("aggs");
                foreach (var agg in value.Aggs)
                {
                    writer.WriteStartObject();
                    writer.WriteStartObject("values");
                    foreach (var field in agg.Values)
                    {
                        writer.WriteStartObject(field.Key);
                        foreach (var func in field.Value)
                        {
                            writer.WritePropertyName(func.Key);
                            // NaN and infinities are not valid JSON numbers, and Utf8JsonWriter
                            // throws on them. DataSlice gives NaN for average, min or max over no
                            // numbers and for unknown functions, so those cells read null.
                            if (double.IsFinite(func.Value))
                            {
                                writer.WriteNumberValue(func.Value);
                            }
                            else
                            {
                                writer.WriteNullValue();
                            }
                        }
                        writer.WriteEndObject();
                    }
                    writer.WriteEndObject();
                    // The total from CalcValues has no Keys, so its cell carries no "keys"
                    // property.
                    if (agg.Keys != null)
                    {
                        writer.WritePropertyName("keys");
                        JsonSerializer.Serialize(writer, agg.Keys, options);
                    }
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
            }
            // Page figures are written even when every other part is absent.
            writer.WriteNumber("page", value.Page);
            writer.WriteNumber("pageTotal", value.PageTotal);
            writer.WriteEndObject();
        }
    }
}
