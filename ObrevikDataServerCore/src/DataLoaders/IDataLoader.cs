/*
 * Loads an index's column types alone, or its whole data as a column structure.
 */
using System.Collections.Generic;
using Obrevik.DataServer.Core.Models.Data;

namespace Obrevik.DataServer.Core.DataLoaders
{
    public interface IDataLoader
    {
        Dictionary<string, ColumnType> LoadDataTypes(string index);

        IDataStructure Load(string index);
    }
}
