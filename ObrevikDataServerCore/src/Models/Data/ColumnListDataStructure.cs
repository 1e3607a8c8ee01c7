/*
 * Keeps named columns in a dictionary keyed by column name. Each column is held as object, so
 * string and nullable-double columns can share one map, and dynamic dispatch recovers the typed
 * column when it is read. A column must be created with AddEmptyColumn before GetColumn or
 * GetNameAndTypes can see it.
 */
using System.Collections.Generic;
using Obrevik.DataServer.Core.Exceptions;

namespace Obrevik.DataServer.Core.Models.Data
{
    public class ColumnListDataStructure : IDataStructure
    {
        private Dictionary<string, object> _dataValuesByColumn = new Dictionary<string, object>();

        public virtual IDataColumn<T> GetColumn<T>(string columnName)
        {
            if (_dataValuesByColumn.ContainsKey(columnName))
            {
                // The dynamic conversion to IDataColumn<T> fails at runtime when T differs from
                // the stored column's element type, for example asking for double? on a string
                // column.
                dynamic dataColumn = _dataValuesByColumn[columnName];
                return dataColumn;
            }
            else
            {
                // An unknown column name throws rather than returning null.
                throw new ObrevikServerApiException();
            }
        }

        public virtual Dictionary<string, ColumnType> GetNameAndTypes()
        {
            var result = new Dictionary<string, ColumnType>();
            foreach (var column in _dataValuesByColumn)
            {
                // Dynamic dispatch is needed because the stored value is object and its generic
                // type varies.
                result.Add(column.Key, ((dynamic)column.Value).GetColumnType());
            }
            return result;
        }
            
        /// <summary>
        /// Any type other than StringType gets a double? column. A duplicate name makes
        /// Dictionary.Add throw.
        /// </summary>
        public virtual void AddEmptyColumn(string columnName, ColumnType type)
        {
            if (ColumnType.StringType == type)
            {
                var stringColumn = new DataColumn<string>(type);
                _dataValuesByColumn.Add(columnName, stringColumn);
            }
            else
            {
                var doubleColumn = new DataColumn<double?>(type);
                _dataValuesByColumn.Add(columnName, doubleColumn);
            }
        }
    }
}
