/*
 * Describes one column offered in a schema: unique name, type, caption, folder, the aggregation
 * names it allows and its filter settings.
 */
using System;
using System.Collections.Generic;
using Obrevik.DataServer.Core.Models.Fields;

namespace Obrevik.DataServer.Core.Models
{
    public class SchemaField
    {
        public string UniqueName { get; set; }
        public ColumnType Type { get; set; }
        public string Caption { get; set; }
        public string Folder { get; set; }
        public List<string> Aggregations { get; set; }
        public SchemaFilterElement Filters { get; set; }
    }
}
