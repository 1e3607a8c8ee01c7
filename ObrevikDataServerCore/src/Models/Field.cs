/*
 * Names one column by its unique name and column type.
 */
using System;

namespace Obrevik.DataServer.Core.Models
{
    public class Field
    {
        public string UniqueName { get; set; }
        public ColumnType Type { get; set; }
    }
}
