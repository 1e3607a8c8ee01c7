/*
 * Holds one filter setting: a nullable Members flag and two lists of query names, all null until
 * set.
 */
using System.Collections.Generic;

namespace Obrevik.DataServer.Core.Models.Fields
{
    public class SchemaFilterElement
    {
        public bool? Members { get; set; }
        public List<string> Query { get; set; }
        public List<string> ValueQuery { get; set; }
    }
}
