/*
 * Lists the fields grouped along rows and along columns, and the constructor starts both lists
 * empty.
 */
using System.Collections.Generic;

namespace Obrevik.DataServer.Core.Models.Select
{
    public class AggregationBy
    {
        public AggregationBy()
        {
            Rows = new List<Field>();
            Cols = new List<Field>();
        }
        public List<Field> Rows { get; set; }
        public List<Field> Cols { get; set; }
    }
}
