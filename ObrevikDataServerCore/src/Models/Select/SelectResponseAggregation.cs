/*
 * Holds one aggregation result as Keys, a map from names to values, and Values, a two-level map
 * ending in doubles. Both start null.
 */
using System.Collections.Generic;

namespace Obrevik.DataServer.Core.Models.Select
{
    public class SelectResponseAggregation
    {
        public SelectResponseAggregation()
        {
        }

        public Dictionary<string, Dictionary<string, double>> Values { get; set; }
        public Dictionary<string, object> Keys { get; set; }
    }
}
