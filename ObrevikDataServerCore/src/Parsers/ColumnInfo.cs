/*
 * Pairs a column's name with the CLR type of its values; parsers keep one per column index.
 */
using System;

namespace Obrevik.DataServer.Core.Parsers
{
    public class ColumnInfo
    {
        public string Name { get; set; }
        public Type Type { get; set; }

        public ColumnInfo()
        {
        }

        public ColumnInfo(string name, Type type)
        {
            Name = name;
            Type = type;
        }
    }
}
