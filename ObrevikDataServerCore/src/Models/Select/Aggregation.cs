/*
 * Pairs the row and column grouping fields with the field-function values to aggregate.
 */
using System.Collections.Generic;

namespace Obrevik.DataServer.Core.Models.Select
{
    public class Aggregation
    {
        public AggregationBy By { get; set; }
        public List<FieldFuncValue> Values { get; set; }
    }
}
