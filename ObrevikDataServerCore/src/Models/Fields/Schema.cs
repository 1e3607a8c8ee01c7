/*
 * Describes a data source's columns together with the aggregations and filters offered per data
 * type. The constructor creates empty Aggregations, Filters and Fields, while Sorted starts false.
 */
using Obrevik.DataServer.Core.Models.Members;
using System.Collections.Generic;

namespace Obrevik.DataServer.Core.Models.Fields
{
    public class Schema
    {
        public List<SchemaField> Fields { get; set; }
        public SchemaAggregation Aggregations { get; set; }
        public SchemaFilter Filters { get; set; }
        public bool Sorted { get; set; }

        public Schema()
        {
            Aggregations = new SchemaAggregation();
            Filters = new SchemaFilter();
            Fields = new List<SchemaField>();
        }
    }
}
