using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obrevik.DataServer.Core.JsonConverters
{
    /// <summary>
    /// Reads and writes a column type as "string", "number" or "date".
    /// </summary>
    public class ColumnTypeJsonConverter : JsonConverter<ColumnType>
    {
        public override ColumnType Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // Names are matched exactly and case-sensitively, so any other text reads as
            // ColumnType.None instead of failing the request.
            switch (reader.GetString())
            {
                case "string":
                    return ColumnType.StringType;
                case "number":
                    return ColumnType.DoubleType;
                case "date":
                    return ColumnType.DateType;
                default:
                    return ColumnType.None;
            }
        }

        public override void Write(Utf8JsonWriter writer, ColumnType value, JsonSerializerOptions options)
        {
            switch (value)
            {
                case ColumnType.StringType:
                    writer.WriteStringValue("string");
                    break;
                case ColumnType.DoubleType:
                    writer.WriteStringValue("number");
                    break;
                case ColumnType.DateType:
                    writer.WriteStringValue("date");
                    break;
                // None and any unnamed value are written as JSON null rather than a name, so they
                // never read back through the string cases.
                default:
                    writer.WriteNullValue();
                    break;
            }
        }
    }
}
