/*
 * Holds aggregation names grouped under Any, Date, Number and String, and every list is null until
 * assigned.
 */
using System;
using System.Collections.Generic;

namespace Obrevik.DataServer.Core.Models.Fields
{
    public class SchemaAggregation
    {
        public List<string> Any { get; set; }
        public List<string> Date { get; set; }
        public List<string> Number { get; set; }
        public List<string> String { get; set; }
    }
}
