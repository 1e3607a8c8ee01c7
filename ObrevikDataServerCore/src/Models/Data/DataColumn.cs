/*
 * Wraps a List<T> as an append-only column that also records a ColumnType tag. Values are appended
 * singly or in blocks, read by index, counted and enumerated. The tag is only stored and returned,
 * never checked against T.
 */
using System.Collections;
using System.Collections.Generic;

namespace Obrevik.DataServer.Core.Models.Data
{
    internal class DataColumn<T> : IDataColumn<T>
    {
        private List<T> _values;
        private ColumnType _columnType { get; set; }

        public T this[int index]
        {
            get
            {
                // An index outside 0..Count()-1 throws ArgumentOutOfRangeException from the list.
                return _values[index];
            }
        }

        public DataColumn(ColumnType type)
        {
            _columnType = type;
            _values = new List<T>();
        }

        public virtual void Add(T value)
        {
            _values.Add(value);
        }

        public virtual void AddBlock(IEnumerable<T> column)
        {
            _values.AddRange(column);
        }
        
        public virtual int Count()
        {
            return _values.Count;
        }

        public virtual ColumnType GetColumnType()
        {
            return _columnType;
        }

        public virtual IEnumerator<T> GetEnumerator()
        {
            return _values.GetEnumerator();
        }        

        /// <summary>
        /// The non-generic enumerator delegates to the generic one, so both walk the same list.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
