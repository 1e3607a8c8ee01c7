/*
 * Loads an index's configured source into a column structure. The injected parser whose Type
 * matches the index's type gets the index options, and the blocks its Parse yields are read.
 * DetectType turns each column's CLR type into a ColumnType plus an append action. Load caches
 * both by column position and replays them for every cell. LoadDataTypes stops after the first
 * block and returns only names and types. Load also writes the index's LoadingStatus into the
 * options object: Pending while reading, then Loaded or Failed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Obrevik.DataServer.Core.Parsers;
using Obrevik.DataServer.Core.Exceptions;
using Obrevik.DataServer.Core.Models.Data;
using Obrevik.DataServer.Core.Extensions;
using Microsoft.Extensions.Options;

namespace Obrevik.DataServer.Core.DataLoaders
{
    public class DataLoader : IDataLoader
    {
        /// <summary>
        /// Read once at construction; Load writes LoadingStatus back into this object's index
        /// entries.
        /// </summary>
        private readonly DatasourceOptions _dataSourceOptions;
        private readonly IEnumerable<IParser> _parsers;
        private Dictionary<int, ColumnType> _innerTypes;
        /// <summary>
        /// Reset at the start of each Load and set only after the last block, so the finally block
        /// can tell success from any failure.
        /// </summary>
        private bool _successfullyLoaded;
        /// <summary>
        /// Append action per column position, paired with the _innerTypes entry of the same key;
        /// each Load rebuilds both, so overlapping Load calls on one instance share them.
        /// </summary>
        private Dictionary<int, Action<object, object>> _columnAddActionMap;

        public DataLoader(IOptionsMonitor<DatasourceOptions> dataSourceOptions, IEnumerable<IParser> parsers)
        {
            _dataSourceOptions = dataSourceOptions.CurrentValue;
            _parsers = parsers;
        }

        /// <summary>
        /// Takes column info once the first block is yielded, then leaves the loop so no further
        /// blocks are pulled. An empty source gives an empty dictionary, and a repeated column name
        /// makes Add throw. Unlike Load, it checks neither existence nor Disabled status and sets
        /// no LoadingStatus.
        /// </summary>
        public virtual Dictionary<string, ColumnType> LoadDataTypes(string index)
        {
            IParser currentParser = null;
            // When several parsers share the index's type, the last one in the sequence is kept.
            foreach (var parser in _parsers)
            {
                if (parser.Type == _dataSourceOptions.Indexes[index].Type)
                {
                    currentParser = parser;
                }
            }
            currentParser.IndexOptions = _dataSourceOptions.Indexes[index];
            var dataTypes = new Dictionary<string, ColumnType>();

            foreach (var block in currentParser.Parse())
            {
                foreach (var columnInfo in currentParser.ColumnInfoByIndex)
                {
                    ColumnType type;
                    DetectType(columnInfo.Value.Type, out type);
                    dataTypes.Add(columnInfo.Value.Name, type);
                }
                break;
            }
            return dataTypes;
        }

        /// <summary>
        /// Unknown or Disabled indexes throw before the try, leaving LoadingStatus unchanged;
        /// inside the try, any exception ends with Failed and is rethrown, usually wrapped.
        /// </summary>
        public virtual IDataStructure Load(string index)
        {
            _successfullyLoaded = false;
            var dataStructure = new ColumnListDataStructure();
            if (!_dataSourceOptions.Indexes.ContainsKey(index))
            {
                throw new ObrevikApiException($"Index with name \"{index}\" was not found.");
            }
            if (_dataSourceOptions.Indexes[index].Status == Status.Disabled)
            {
                throw new ObrevikApiException($"Index with name \"{index}\" is unavailable.");
            }
            try
            {
                _dataSourceOptions.Indexes[index].LoadingStatus = LoadingStatus.Pending;
                IParser currentParser = null;
                foreach (var parser in _parsers)
                {
                    if(parser.Type == _dataSourceOptions.Indexes[index].Type)
                    {
                        currentParser = parser;
                    }
                }
                currentParser.IndexOptions = _dataSourceOptions.Indexes[index];
                
                _columnAddActionMap = new Dictionary<int, Action<object, object>>();
                _innerTypes = new Dictionary<int, ColumnType>();
                foreach (var block in currentParser.Parse())
                {
                    // Columns and the per-position maps are built only while the structure is
                    // still empty, and reused for every later block.
                    if (dataStructure.GetNameAndTypes().Count == 0)
                    {
                        foreach (var columnInfo in currentParser.ColumnInfoByIndex)
                        {
                            ColumnType type;
                            _columnAddActionMap.Add(columnInfo.Key, DetectType(columnInfo.Value.Type, out type));
                            _innerTypes.Add(columnInfo.Key, type);
                            dataStructure.AddEmptyColumn(columnInfo.Value.Name, type);
                        }
                    }

                    // Blocks are rows by columns. Position j keys _innerTypes, the action map and
                    // ColumnInfoByIndex directly, so column info keys must run from 0 to the width
                    // minus one.
                    for (int j = 0; j < block.GetLength(1); j++)
                    {
                        // Only string columns are fetched as IDataColumn<string>. Number and date
                        // columns both hold double? values, dates through ToUnixTimestamp.
                        if(_innerTypes[j] == ColumnType.StringType)
                        {
                            var addValueAction = _columnAddActionMap[j];
                            var column = dataStructure.GetColumn<string>(currentParser.ColumnInfoByIndex[j].Name);
                            for (int i = 0; i < block.GetLength(0); ++i)
                            {
                                addValueAction(block[i, j], column);
                            }
                        }
                        else
                        {
                            var addValueAction = _columnAddActionMap[j];
                            var column = dataStructure.GetColumn<double?>(currentParser.ColumnInfoByIndex[j].Name);
                            for (int i = 0; i < block.GetLength(0); ++i)
                            {
                                addValueAction(block[i, j], column);
                            }
                        }
                    }
                }
                _successfullyLoaded = true;
            }
            catch (FileNotFoundException e)
            {
                // These catch clauses are siblings, so the wrapped exception is not caught again
                // by the general catch below.
                throw new ObrevikServerApiException($"Cannot find file for index {index}.", e);
            }
            catch (DirectoryNotFoundException e)
            {
                throw new ObrevikServerApiException($"Cannot find file for index {index}.", e);
            }
            catch (Exception e)
            {
                // The wrapping message depends on the configured type: JSON and CSV show the
                // absolute path from Path.GetFullPath, and database shows the query.
                switch (_dataSourceOptions.Indexes[index].Type)
                {
                    case "json":
                        var jsonOptions = _dataSourceOptions.Indexes[index] as JsonIndexOptions;
                        throw new ObrevikServerApiException($"Cannot load data from JSON file at \"{Path.GetFullPath(jsonOptions.Path)}\". Please check file format.", e);
                    case "csv":
                        var csvOptions = _dataSourceOptions.Indexes[index] as CsvIndexOptions;
                        throw new ObrevikServerApiException($"Cannot load data from CSV file at \"{Path.GetFullPath(csvOptions.Path)}\". Please check file format.", e);
                    case "database":
                        var databaseOptions = _dataSourceOptions.Indexes[index] as DatabaseIndexOptions;
                        throw new ObrevikServerApiException($"Cannot load data from database executing query \"{databaseOptions.Query}\". Please check query or connection string.", e);
                    default:
                        // Other types rethrow the original exception with its stack trace.
                        throw;
                }
            }
            finally
            {
                if (_successfullyLoaded)
                {
                    _dataSourceOptions.Indexes[index].LoadingStatus = LoadingStatus.Loaded;
                }
                else
                {
                    _dataSourceOptions.Indexes[index].LoadingStatus = LoadingStatus.Failed;
                }
            }

            return dataStructure;
        }

        /// <summary>
        /// Returns an action that converts one cell and appends it to a column passed as object.
        /// Through dynamic, Add binds at run time to the column's real type. A null type yields
        /// TypeCode.Empty and falls to the string case.
        /// </summary>
        private Action<object, object> DetectType(Type columnType, out ColumnType dataColumnType)
        {
            switch (Type.GetTypeCode(columnType))
            {
                case TypeCode.SByte:
                case TypeCode.Int16:
                case TypeCode.Int32:
                case TypeCode.Int64:
                case TypeCode.UInt16:
                case TypeCode.UInt32:
                case TypeCode.UInt64:
                case TypeCode.Byte:
                case TypeCode.Double:
                case TypeCode.Single:
                case TypeCode.Decimal:
                    dataColumnType = ColumnType.DoubleType;
                    return (value, dataColumn) =>
                    {
                        if (value is DBNull)
                        {
                            ((dynamic)dataColumn).Add((double?)null);
                        }
                        else if (value == null)
                        {
                            ((dynamic)dataColumn).Add((double?)null);
                        }
                        else
                        {
                            ((dynamic)dataColumn).Add(Convert.ToDouble(value));
                        }
                    };
                case TypeCode.DateTime:
                    dataColumnType = ColumnType.DateType;
                    return (value, dataColumn) =>
                    {
                        if (value is DBNull)
                        {
                            ((dynamic)dataColumn).Add((double?)null);
                        }
                        else if (value == null)
                        {
                            ((dynamic)dataColumn).Add((double?)null);
                        }
                        else
                        {
                            ((dynamic)dataColumn).Add(Convert.ToDateTime(value).ToUnixTimestamp());
                        }
                    };
                // Every other type code, such as String, Boolean or Object, is treated as text.
                default:
                    dataColumnType = ColumnType.StringType;
                    return (value, dataColumn) =>
                    {
                        // Convert.ToString gives an empty string for null and DBNull, so null,
                        // DBNull and empty text all become null entries.
                        var str = Convert.ToString(value);
                        if(str == "")
                        {
                            ((dynamic)dataColumn).Add(null);
                        }
                        else
                        {
                            ((dynamic)dataColumn).Add(str);
                        }
                    };
            }
        }
    }
}
