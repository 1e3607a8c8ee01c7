/*
 * Holds named typed columns; DataLoader adds them empty, fetches each by name to fill, and lists
 * names with types.
 */
using Obrevik.DataServer.Core.Models.Data;
using System.Collections.Generic;

namespace Obrevik.DataServer.Core.Models.Data
{
    public interface IDataStructure
    {
        void AddEmptyColumn(string columnName, ColumnType type);

        IDataColumn<T> GetColumn<T>(string columnName);

        Dictionary<string, ColumnType> GetNameAndTypes();
    }
}
