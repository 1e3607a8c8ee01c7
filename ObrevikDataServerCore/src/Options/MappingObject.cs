/*
 * Per-column entry that fixes a column's DataType, read from the JSON "type" property.
 */
using System.Text.Json.Serialization;

namespace Obrevik.DataServer.Core.Options
{
    public class MappingObject
    {
        [JsonPropertyName("type")]
        public DataType Type { get; set; }
    }
}
