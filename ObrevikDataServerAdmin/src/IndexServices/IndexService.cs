/*
 * Entry point for index administration. The constructor asks the resolver for the json, csv and
 * database services and keeps them by type key; Enable, Disable, Reload and Delete look up the
 * index's Type in the options and forward to the matching service. GetAllIndexes turns each
 * options entry into a list model with one status string, and GetDefaultMapping derives field
 * types from the column types the data loader reports.
 */
using System.Collections.Generic;
using Obrevik.DataServer.Admin.Models;
using Obrevik.DataServer.Core;
using Obrevik.DataServer.Core.DataLoaders;
using Obrevik.DataServer.Core.Options;

using Microsoft.Extensions.Options;
using Microsoft.Extensions.DependencyInjection;

namespace Obrevik.DataServer.Admin.IndexServices
{
    /// <summary>
    /// Maps a type key to its index service; the registered resolver returns null for keys other
    /// than "json", "csv" and "database".
    /// </summary>
    public delegate BaseIndexService IndexServiceResolver(string key);
    public class IndexService
    {
        private readonly IOptionsMonitor<DatasourceOptions> _datasourceOptions;
        private readonly IDataLoader _dataLoader;
        /// <summary>
        /// Filled once in the constructor with one entry per type key; a null value means the
        /// resolver had no service for that key.
        /// </summary>
        private readonly Dictionary<string, BaseIndexService> _indexServices = new Dictionary<string, BaseIndexService>();

        public IndexService(IOptionsMonitor<DatasourceOptions> datasourceOptions, IndexServiceResolver indexServiceResolver, IDataLoader dataLoader)
        {
            _datasourceOptions = datasourceOptions;
            _dataLoader = dataLoader;

            _indexServices.Add("json", indexServiceResolver("json"));
            _indexServices.Add("csv", indexServiceResolver("csv"));
            _indexServices.Add("database", indexServiceResolver("database"));
        }

        /// <summary>
        /// The dictionary indexer throws KeyNotFoundException for any type other than the three
        /// keys.
        /// </summary>
        public BaseIndexService GetIndexService(string type)
        {
            return _indexServices[type];
        }

        /// <summary>
        /// Status precedence: disabled first, then loaded shows the Status value, Notloaded shows
        /// "pending", and any other LoadingStatus is shown by name.
        /// </summary>
        public List<IndexOptionModel> GetAllIndexes()
        {
            var indexes = new List<IndexOptionModel>();
            var datasourceOptions = _datasourceOptions.CurrentValue;

            foreach (var index in datasourceOptions.Indexes)
            {
                string status;
                // For example Enabled with Loaded gives "enabled", Enabled with Notloaded gives
                // "pending", and Disabled gives "disabled" whatever the loading status.
                if (index.Value.Status == Status.Disabled)
                {
                    status = index.Value.Status.ToString().ToLower();
                }
                else if (index.Value.LoadingStatus == LoadingStatus.Loaded)
                {
                    status = index.Value.Status.ToString().ToLower();
                }
                else if (index.Value.LoadingStatus == LoadingStatus.Notloaded)
                {
                    status = LoadingStatus.Pending.ToString().ToLower();
                }
                else
                {
                    status = index.Value.LoadingStatus.ToString().ToLower();
                }

                // Entries with any other Type are left out of the list; database indexes report
                // their concrete DatabaseType instead of "database".
                switch(index.Value.Type)
                {
                    case "json":
                        indexes.Add(new IndexOptionModel
                        {
                            Name = index.Key,
                            Type = "json",
                            Status = status,
                            ErrorMessage = index.Value.ErrorMessage
                        });
                        break;
                    case "csv":
                        indexes.Add(new IndexOptionModel
                        {
                            Name = index.Key,
                            Type = "csv",
                            Status = status,
                            ErrorMessage = index.Value.ErrorMessage
                        });
                        break;
                    case "database":
                        var databaseIndexOption = (DatabaseIndexOptions)index.Value;
                        indexes.Add(new IndexOptionModel
                        {
                            Name = index.Key,
                            Type = databaseIndexOption.DatabaseType,
                            Status = status,
                            ErrorMessage = index.Value.ErrorMessage
                        });
                        break;
                }
            }

            return indexes;
        }

        /// <summary>
        /// An unknown name gives null rather than an exception.
        /// </summary>
        public IndexOptions GetIndexByName(string indexName)
        {
            var datasourceOptions = _datasourceOptions.CurrentValue;
            if (datasourceOptions.Indexes.TryGetValue(indexName, out var indexOptions))
            {
                return indexOptions;
            }
            return null;
        }

        public void Disable(string indexName)
        {
            // The name must exist, because its Type picks which service handles the call; Delete,
            // Enable and Reload below follow the same pattern.
            _datasourceOptions.CurrentValue.Indexes.TryGetValue(indexName, out var indexOptions);
            _indexServices[indexOptions.Type].Disable(indexName);
        }

        public void Delete(string indexName)
        {
            _datasourceOptions.CurrentValue.Indexes.TryGetValue(indexName, out var indexOptions);
            _indexServices[indexOptions.Type].Delete(indexName);
        }

        public void Enable(string indexName)
        {
            _datasourceOptions.CurrentValue.Indexes.TryGetValue(indexName, out var indexOptions);
            // Enabling queues a background load through the chosen service.
            _indexServices[indexOptions.Type].Enable(indexName);
        }

        public void Reload(string indexName)
        {
            _datasourceOptions.CurrentValue.Indexes.TryGetValue(indexName, out var indexOptions);
            _indexServices[indexOptions.Type].Reload(indexName);
        }

        /// <summary>
        /// Only string, date and double columns get a mapping; other column types are left out
        /// of the result.
        /// </summary>
        public Dictionary<string , MappingObject> GetDefaultMapping(string indexName)
        {
            // For example columns Region (StringType), Day (DateType) and Amount (DoubleType) map
            // to String, Date and Number.
            var dataTypes = _dataLoader.LoadDataTypes(indexName);
            var mapping = new Dictionary<string, MappingObject>();

            foreach (var field in dataTypes)
            {
                switch (field.Value)
                {
                    case ColumnType.StringType:
                        mapping.Add(field.Key, new MappingObject { Type = DataType.String});
                        break;
                    case ColumnType.DateType:
                        // Date columns map to DataType.Date.
                        mapping.Add(field.Key, new MappingObject { Type = DataType.Date});

                        break;
                    case ColumnType.DoubleType:
                        mapping.Add(field.Key, new MappingObject { Type = DataType.Number});
                        break;
                }
            }

            return mapping;
        }
    }
}
