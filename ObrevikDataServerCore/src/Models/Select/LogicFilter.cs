/*
 * Combines child filters, single or nested logic ones, under the kind named in Type. It declares
 * its own LogicFilterJsonConverter instead of the base one. Both constructors start Value empty,
 * but only the second sets Type.
 */
using Obrevik.DataServer.Core.JsonConverters;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Obrevik.DataServer.Core.Models.Select
{
    [JsonConverter(typeof(LogicFilterJsonConverter))]
    public class LogicFilter : BaseFilter
    {
        public override string Type { get; set; }
        public List<BaseFilter> Value { get; set; }

        public LogicFilter()
        {
            this.Value = new List<BaseFilter>();
        }

        public LogicFilter(string filterType)
        {
            this.Value = new List<BaseFilter>();
            this.Type = filterType;
        }
    }
}
