/*
 * Describes a selection: fields to return, aggregation grouping and values, a LogicFilter and a
 * row limit.
 */
using System.Collections.Generic;

namespace Obrevik.DataServer.Core.Models.Select
{
    public class Query
    {
        public List<Field> Fields { get; set; }
        public Aggregation Aggs { get; set; }
        public LogicFilter Filter { get; set; }
        public int Limit { get; set; }
    }
}
