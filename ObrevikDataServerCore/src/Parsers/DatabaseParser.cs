/*
 * Runs the configured database query and yields its rows as rectangular blocks of up to 65535
 * rows. Parse gives every column a unique name in ColumnInfoByIndex and buffers row arrays. Each
 * time the buffer fills, ParseBlock copies it in parallel into a new block, which is then yielded.
 * The remaining rows form a last block, which is empty when the row count is an exact multiple of
 * 65535.
 */
using Obrevik.DataServer.Core.DataLoaders;
using Obrevik.DataServer.Core.DataStorages;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;

namespace Obrevik.DataServer.Core.Parsers
{
    public class DatabaseParser : IParser
    {
        /// <summary>
        /// Keyed by reader ordinal and replaced each time enumeration of Parse starts, so it is
        /// empty until the first block is requested.
        /// </summary>
        public Dictionary<int, ColumnInfo> ColumnInfoByIndex { get; set; }
        /// <summary>
        /// Must be a DatabaseIndexOptions. With any other type the cast in Parse gives null, and
        /// reading its ConnectionString then throws.
        /// </summary>
        public IndexOptions IndexOptions { get; set; }
        public string Type { get; set; }

        private const ushort CHUNK_SIZE = 65535;

        private IDataReader _dataReader;
        private DatabaseConnectionFactory _databaseConnectionFactory = new DatabaseConnectionFactory();
        /// <summary>
        /// ParseRow writes into this block from parallel iterations, each on a different row.
        /// </summary>
        private object[,] _dataBlock;
        private Dictionary<string, int> _identicalColumnNamesCounter = new Dictionary<string, int>();
        private int index;
        /// <summary>
        /// Null leaves the command's own default timeout in place.
        /// </summary>
        private int? _commandTimeout;

        public DatabaseParser(IOptionsMonitor<DataStorageOptions> dataStorageOptions)
        {
            this.Type = "database";
            // CurrentValue is read once here, so later option changes do not reach an existing
            // parser.
            this._commandTimeout = dataStorageOptions.CurrentValue.CommandTimeout;
        }

        public virtual IEnumerable<object[,]> Parse()
        {
            ColumnInfoByIndex = new Dictionary<int, ColumnInfo>();
            // A new parse starts with no rows and no names taken, whatever an earlier one left.
            _identicalColumnNamesCounter = new Dictionary<string, int>();
            index = 0;
            var databaseIndexOptions = IndexOptions as DatabaseIndexOptions;
            // The connection lives inside the iterator. It stays open across every yield and
            // closes when enumeration finishes or the enumerator is disposed.
            using (var dbConnection = _databaseConnectionFactory.GetDbConnection(databaseIndexOptions.ConnectionString, databaseIndexOptions.DatabaseType))
            {
                dbConnection.Open();
                using var command = dbConnection.CreateCommand();
                command.CommandText = databaseIndexOptions?.Query;
                if (this._commandTimeout.HasValue)
                {
                    command.CommandTimeout = this._commandTimeout.Value;
                }
                command.Prepare();
                _dataReader = command.ExecuteReader();

                var dataBlock = new object[CHUNK_SIZE][];

                // Column names must be unique as dictionary keys. A second "Amount" becomes
                // "Amount1" and a third "Amount2", and each suffixed name is recorded too, so it
                // cannot be taken again.
                for (int i = 0; i < _dataReader.FieldCount; i++)
                {
                    var columnName = _dataReader.GetName(i);
                    var columnType = _dataReader.GetFieldType(i);

                    if (!_identicalColumnNamesCounter.TryAdd(columnName, 1))
                    {
                        // Post-increment: the suffix is the count before this occurrence, which is
                        // 1 for the second one.
                        var suffix = _identicalColumnNamesCounter[columnName]++;
                        columnName += suffix;
                        _identicalColumnNamesCounter.TryAdd(columnName, suffix + 1);
                    }

                    // Keys are the ordinals 0 to FieldCount - 1, the same positions GetValues
                    // fills, so block column i is described by key i.
                    ColumnInfoByIndex.Add(i, new ColumnInfo(columnName, columnType));
                }

                while (_dataReader.Read() is true)
                {
                    // Each row gets a new array, since the buffer keeps its reference until the
                    // block is copied. Database nulls arrive as DBNull.Value.
                    object[] columnValues = new object[_dataReader.FieldCount];
                    _dataReader.GetValues(columnValues);

                    dataBlock[index] = columnValues;
                    index++;

                    if (index == CHUNK_SIZE)
                    {
                        // A new array for each block, so a block already handed out is not
                        // overwritten by the next one.
                        _dataBlock = new object[CHUNK_SIZE, ColumnInfoByIndex.Keys.Count];
                        ParseBlock(CHUNK_SIZE, dataBlock);
                        dataBlock = new object[CHUNK_SIZE][];
                        index = 0;
                        yield return _dataBlock;
                    }
                }
                _dataReader.Close();
                _dataReader.Dispose();
                // index is already below CHUNK_SIZE here, so the modulo leaves it unchanged. For
                // example, 100000 rows give one full block and a last one of 34465 rows.
                _dataBlock = new object[index % CHUNK_SIZE, ColumnInfoByIndex.Keys.Count];
                ParseBlock(index, dataBlock);
                yield return _dataBlock;
            }
        }

        private void ParseBlock(int totalRows, object[][] rows)
        {
            Parallel.For(0, totalRows, i =>
            {
                ParseRow(i, rows[i]);
            });
        }

        private void ParseRow(int rowIndex, object[] values)
        {
            for (int i = 0; i < values.Length; i++)
            {
                _dataBlock[rowIndex, i] = values[i];
            }
        }
    }
}
