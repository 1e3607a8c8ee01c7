/*
 * Filters one field by lists of untyped values to include and to exclude.
 */
using System.Collections.Generic;

namespace Obrevik.DataServer.Core.Models
{
    public class ServerFilter
    {
        public Field Field { get; set; }
        public List<object> Include { get; set; }
        public List<object> Exclude { get; set; }
    }
}
