/*
 * Creates and updates indexes over CSV files. Both paths first check that the file exists and then
 * that the name is free, returning the first ErrorModel found. Create adds new CsvIndexOptions
 * with the parsing characters and refresh time and queues a background load; Update moves the
 * existing options object to the new name and overwrites its fields.
 */
using System.IO;
using Obrevik.DataServer.Admin.Models;
using Obrevik.DataServer.Core;
using Obrevik.DataServer.Core.DataStorages;
using Microsoft.Extensions.Options;

namespace Obrevik.DataServer.Admin.IndexServices
{
    internal class CsvIndexService : BaseIndexService
    {
        public CsvIndexService(IOptionsMonitor<DatasourceOptions> datasourceOptions,
            IDataStorage dataStorage,
            IBackgroundTaskQueue taskQueue) : base(datasourceOptions, dataStorage, taskQueue)
        {}

        public override IResult Create(IIndexOptionModel model)
        {
            // The model must be a CsvIndexOptionModel; any other type makes this cast throw.
            var options = (CsvIndexOptionModel)model;
            var error = ValidateNewIndex(options.IndexName, options.Path);
            if (error != null)
            {
                return error;
            }

            var indexOptions = new CsvIndexOptions(options.Path, options.Delimiter, options.DecimalSeparator,
                options.ThousandsSeparator)
            {
                RefreshTime = options.RefreshTime
            };
            // The options go in before the load is queued because the work item looks the index up
            // by this name.
            _datasourceOptions.CurrentValue.Indexes.Add(options.IndexName, indexOptions);
            StartLoadingIndex(options.IndexName);

            return new SuccessModel {StatusCode = 200};
        }

        public override IResult Update(string oldIndexName, IIndexOptionModel model)
        {
            var options = (CsvIndexOptionModel)model;
            var error = ValidateUpdatedIndex(options.IndexName, oldIndexName, options.Path);
            if (error != null)
            {
                return error;
            }

            // Remove hands back the same options object, so its status and error text carry over;
            // it is re-added under options.IndexName, which may equal oldIndexName.
            _datasourceOptions.CurrentValue.Indexes.Remove(oldIndexName, out var indexOptions);
            ((CsvIndexOptions)indexOptions).Path = options.Path;
            ((CsvIndexOptions)indexOptions).Delimiter = options.Delimiter;
            ((CsvIndexOptions)indexOptions).DecimalSeparator = options.DecimalSeparator;
            ((CsvIndexOptions)indexOptions).ThousandsSeparator = options.ThousandsSeparator;
            indexOptions.RefreshTime = options.RefreshTime;
            _datasourceOptions.CurrentValue.Indexes.Add(options.IndexName, indexOptions);

            return new SuccessModel {StatusCode = 200};
        }

        /// <summary>
        /// A missing file wins over a taken name: when both are wrong only the "path" error is
        /// returned.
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
        /// Same order as for a new index, with the rename rule from the base check.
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
