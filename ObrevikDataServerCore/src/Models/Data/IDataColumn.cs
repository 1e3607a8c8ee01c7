/*
 * Indexable, enumerable column of T, appended singly or by block, reporting its ColumnType and
 * count.
 */
using System.Collections.Generic;

namespace Obrevik.DataServer.Core.Models.Data
{
    public interface IDataColumn<T> : IEnumerable<T>
    {
        T this[int index] { get; }

        void Add(T value);

        void AddBlock(IEnumerable<T> block);

        ColumnType GetColumnType();

        int Count();
    }
}
