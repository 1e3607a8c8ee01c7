/*
 * Creates and updates indexes that load from a database query. Before either, it opens a
 * connection built from the connection string and database type; a failure becomes a 400 error
 * keyed by "connectionString", and only a working connection goes on to the name check. Create
 * stores new DatabaseIndexOptions and queues a background load; Update replaces the old entry with
 * a fresh options object.
 */
using System;
using System.Data;
using Obrevik.DataServer.Admin.Models;
using Obrevik.DataServer.Core;
using Obrevik.DataServer.Core.DataLoaders;
using Obrevik.DataServer.Core.DataStorages;
using Microsoft.Extensions.Options;

namespace Obrevik.DataServer.Admin.IndexServices
{
    public class DatabaseIndexService : BaseIndexService
    {
        /// <summary>
        /// Used only to build the test connections in TestDatabaseConnection.
        /// </summary>
        private DatabaseConnectionFactory _databaseConnectionFactory = new DatabaseConnectionFactory();

        public DatabaseIndexService(IOptionsMonitor<DatasourceOptions> datasourceOptions,
            IDataStorage dataStorage,
            IBackgroundTaskQueue taskQueue) : base(datasourceOptions, dataStorage, taskQueue)
        { }

        public override IResult Create(IIndexOptionModel model)
        {
            // Any model other than DatabaseOptionModel makes this cast throw.
            var options = (DatabaseOptionModel)model;
            var error = ValidateNewIndex(options.IndexName, options.ConnectionString, options.DatabaseType);
            if (error != null)
            {
                return error;
            }

            var indexOptions = new DatabaseIndexOptions(options.DatabaseType, options.ConnectionString, options.Query)
            {
                RefreshTime = options.RefreshTime
            };
            // Added before the load is queued, since the work item reads the entry by name.
            _datasourceOptions.CurrentValue.Indexes.Add(options.IndexName, indexOptions);
            StartLoadingIndex(options.IndexName);

            return new SuccessModel { StatusCode = 200 };
        }

        public override IResult Update(string oldIndexName, IIndexOptionModel model)
        {
            var options = (DatabaseOptionModel)model;
            var error = ValidateUpdatedIndex(options.IndexName, oldIndexName, options.ConnectionString, options.DatabaseType);
            if (error != null)
            {
                return error;
            }

            // Unlike the file-based services, a new options object replaces the old one, so the
            // status, loading status and error text of the old entry are not copied over.
            _datasourceOptions.CurrentValue.Indexes.Remove(oldIndexName);
            var indexOptions = new DatabaseIndexOptions(options.DatabaseType, options.ConnectionString, options.Query)
            {
                RefreshTime = options.RefreshTime
            };
            _datasourceOptions.CurrentValue.Indexes.Add(options.IndexName, indexOptions);

            return new SuccessModel { StatusCode = 200 };
        }

        private ErrorModel ValidateNewIndex(string indexName, string connectionString, string type)
        {
            var error = TestDatabaseConnection(connectionString, type);

            if (error != null) return error;

            return base.ValidateNewIndex(indexName);
        }

        private ErrorModel ValidateUpdatedIndex(string indexName, string oldIndexName, string connectionString, string type)
        {
            var error = TestDatabaseConnection(connectionString, type);

            if (error != null) return error;

            return base.ValidateUpdatedIndex(indexName, oldIndexName);
        }

        /// <summary>
        /// Opens and at once disposes a connection; any exception from building or opening it
        /// becomes the error, with a null message stored as an empty string, and a null result
        /// means the connection worked.
        /// </summary>
        public ErrorModel TestDatabaseConnection(string connectionString, string type)
        {
            try
            {
                using (IDbConnection db = _databaseConnectionFactory.GetDbConnection(connectionString, type))
                {
                    db.Open();
                }
            }
            catch (Exception ex)
            {
                return new ErrorModel
                {
                    StatusCode = 400,
                    Errors = new System.Collections.Generic.Dictionary<string, string>()
                    {
                        { "connectionString" , ex.Message ?? ""}
                    }
                };
            }

            return null;
        }
    }
}
