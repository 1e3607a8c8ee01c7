using Obrevik.DataServer.Core.Models.Members;
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obrevik.DataServer.Core.JsonConverters
{
    /// <summary>
    /// Writes {"members": [{"value": ...}], "sorted": ..., "page": ..., "pageTotal": ...}; the
    /// server never reads a response.
    /// </summary>
    public class MembersResponseJsonConverter : JsonConverter<MembersResponse>
    {
        public override MembersResponse Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // With these options a members response can only be written; reading one throws.
            throw new NotSupportedException("Members responses are only written");
        }

        public override void Write(Utf8JsonWriter writer, MembersResponse value, JsonSerializerOptions options)
        {
            writer.WriteStartObject();
            writer.WriteStartArray("members");
            foreach (var member in value.Members)
            {
                writer.WriteStartObject();
                writer.WritePropertyName("value");
                // Each member is wrapped as {"value": member} and goes back to the serializer with
                // the same options, so the member's own converter still applies.
                JsonSerializer.Serialize(writer, member, options);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteBoolean("sorted", value.Sorted);
            writer.WriteNumber("page", value.Page);
            writer.WriteNumber("pageTotal", value.PageTotal);
            writer.WriteEndObject();
        }
    }
}
