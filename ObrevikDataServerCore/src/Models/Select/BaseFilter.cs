/*
 * Common base for filters, each naming its kind in Type. BaseFilterJsonConverter handles its JSON.
 */
using Obrevik.DataServer.Core.JsonConverters;
using System.Text.Json.Serialization;

namespace Obrevik.DataServer.Core.Models.Select
{
    [JsonConverter(typeof(BaseFilterJsonConverter))]
    public abstract class BaseFilter
    {
        public abstract string Type { get; set; }

    }
}
