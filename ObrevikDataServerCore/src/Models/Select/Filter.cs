/*
 * Filters a single field, with Type defaulting to "single". It can list hierarchy members to
 * include or exclude, hold Query values keyed by string, or point at a field-function value.
 */
using System;
using System.Collections.Generic;

namespace Obrevik.DataServer.Core.Models.Select
{
    public class Filter : BaseFilter
    {
        public override string Type { get; set; } = "single";

        public Field Field { get; set; }
        public List<HierarchyObject> Include { get; set; }
        public List<HierarchyObject> Exclude { get; set; }
        public Dictionary<string, ValueObject> Query { get; set; }
        public FieldFuncValue Value { get; set; }
    }
}
