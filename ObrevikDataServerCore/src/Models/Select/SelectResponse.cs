/*
 * Holds one page of select results: returned fields, rows as lists of values, aggregation results
 * and page numbers. SelectResponseJsonConverter handles its JSON, and the constructor leaves every
 * list null.
 */
using Obrevik.DataServer.Core.JsonConverters;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Obrevik.DataServer.Core.Models.Select
{
    [JsonConverter(typeof(SelectResponseJsonConverter))]
    public class SelectResponse
    {
        public SelectResponse()
        {
        }

        public List<Field> Fields { get; set; }
        public List<List<object>> Hits { get; set; }
        public List<SelectResponseAggregation> Aggs { get; set; }
        public int Page { get; set; }
        public int PageTotal { get; set; }
    }
}
