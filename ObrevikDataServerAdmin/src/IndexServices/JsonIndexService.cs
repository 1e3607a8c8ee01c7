/*
 * Creates and updates indexes over JSON files. Both paths check that the file exists before the
 * name check and return the first ErrorModel found. Create adds new JsonIndexOptions with the path
 * and refresh time and queues a background load; Update moves the existing options object to the
 * new name with a new path and refresh time.
 */
using System.IO;
using Obrevik.DataServer.Admin.Models;
using Obrevik.DataServer.Core;
using Obrevik.DataServer.Core.DataStorages;
using Microsoft.Extensions.Options;

namespace Obrevik.DataServer.Admin.IndexServices
{
    internal class JsonIndexService : BaseIndexService
    {
        public JsonIndexService(IOptionsMonitor<DatasourceOptions> datasourceOptions,
            IDataStorage dataStorage,
            IBackgroundTaskQueue taskQueue) : base(datasourceOptions, dataStorage, taskQueue)
        {}

        public override IResult Create(IIndexOptionModel model)
        {
            // The model must be a JsonIndexOptionModel; any other type makes this cast throw.
            var options = (JsonIndexOptionModel)model;
            var error = ValidateNewIndex(options.IndexName, options.Path);
            if (error != null)
            {
                return error;
            }

            var indexOptions = new JsonIndexOptions(options.Path)
            {
                RefreshTime = options.RefreshTime
            };
            // Added before queueing, since the work item reads the entry by this name and stores
            // any load error on it.
            _datasourceOptions.CurrentValue.Indexes.Add(options.IndexName, indexOptions);
            StartLoadingIndex(options.IndexName);

            return new SuccessModel {StatusCode = 200};
        }

        public override IResult Update(string oldIndexName, IIndexOptionModel model)
        {
            var options = (JsonIndexOptionModel)model;
            var error = ValidateUpdatedIndex(options.IndexName, oldIndexName, options.Path);
            if (error != null)
            {
                return error;
            }

            // The removed object is reused, so status and error text stay with the index after a
            // rename.
            _datasourceOptions.CurrentValue.Indexes.Remove(oldIndexName, out var indexOptions);
            ((JsonIndexOptions)indexOptions).Path = options.Path;
            indexOptions.RefreshTime = options.RefreshTime;
            _datasourceOptions.CurrentValue.Indexes.Add(options.IndexName, indexOptions);

            return new SuccessModel {StatusCode = 200};
        }

        /// <summary>
        /// A missing file is reported under "path" before the name is checked.
        /// </summary>
        private ErrorModel ValidateNewIndex(string indexName, string path)
        {
            if (!File.Exists(path))
            {
                return new ErrorModel
                {
                    StatusCode = 400,
                    Errors = new System.Collections.Generic.Dictionary<string, string>()
                    {
                        { "path" , $"Path {path} does not exist"}
                    }
                };
            }

            return base.ValidateNewIndex(indexName);
        }

        /// <summary>
        /// Checks the file, then defers to the base rename rule.
        /// </summary>
        private ErrorModel ValidateUpdatedIndex(string indexName, string oldIndexName, string path)
        {
            if(!File.Exists(path))
            {
                return new ErrorModel
                {
                    StatusCode = 400,
                    Errors = new System.Collections.Generic.Dictionary<string, string>()
                    {
                        { "path" , $"Path {path} does not exist"}
                    }
                };
            }

            return base.ValidateUpdatedIndex(indexName, oldIndexName);
        }
    }
}
