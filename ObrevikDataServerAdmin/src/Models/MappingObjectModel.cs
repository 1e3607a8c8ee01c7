/*
 * Serializes a field's data type under the JSON name "type".
 */
using Obrevik.DataServer.Core;
using System.Text.Json.Serialization;

namespace Obrevik.DataServer.Admin.Models
{
    public class MappingObjectModel
    {
        [JsonPropertyName("type")]
        public DataType Type { get; set; }
    }
}
