/*
 * One row of the index list sent to clients, serialized as indexType, indexName, indexStatus and
 * errorMessage; Status holds lowercase strings such as "enabled" or "pending".
 */
using Obrevik.DataServer.Core;
using System.Text.Json.Serialization;

namespace Obrevik.DataServer.Admin.Models
{
    public class IndexOptionModel
    {
        [JsonPropertyName("indexType")]
        public string Type { get; set; }
        [JsonPropertyName("indexName")]
        public string Name { get; set; }
        [JsonPropertyName("indexStatus")]
        public string Status { get; set; }
        [JsonPropertyName("errorMessage")]  
        public string ErrorMessage { get; set; }
    }
}
