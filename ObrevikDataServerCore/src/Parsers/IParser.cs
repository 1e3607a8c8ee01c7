/*
 * DataLoader picks a parser by Type, sets IndexOptions, then reads rows-by-columns blocks from
 * Parse and column info by position.
 */
using System.Collections.Generic;

namespace Obrevik.DataServer.Core.Parsers
{
    public interface IParser
    {
        string Type { get; }

        IndexOptions IndexOptions { get; set; }

        IEnumerable<object[,]> Parse();

        Dictionary<int, ColumnInfo> ColumnInfoByIndex { get; }
    }
}
