/*
 * Shared lifecycle for the per-type index services. Index settings sit in the Indexes dictionary
 * of the options monitor's CurrentValue, edited in place and keyed by index name, while loaded
 * data sits in IDataStorage; Enable, Reload, Disable and Delete change both. Loading runs off the
 * request: StartLoadingIndex queues a work item that opens its own scope, loads through the
 * storage, and records or clears the error on the index options.
 */
using System;
using System.Collections.Generic;
using Obrevik.DataServer.Admin.Models;
using Obrevik.DataServer.Core;
using Obrevik.DataServer.Core.DataStorages;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Obrevik.DataServer.Admin.IndexServices
{
    public abstract class BaseIndexService
    {
        protected readonly IBackgroundTaskQueue _taskQueue;
        protected readonly IDataStorage _dataStorage;
        protected readonly IOptionsMonitor<DatasourceOptions> _datasourceOptions;

        protected BaseIndexService(IOptionsMonitor<DatasourceOptions> datasourceOptions,
            IDataStorage dataStorage,
            IBackgroundTaskQueue taskQueue)
        {
            _datasourceOptions = datasourceOptions;
            _taskQueue = taskQueue;
            _dataStorage = dataStorage;
        }

        public abstract IResult Create(IIndexOptionModel model);
        public abstract IResult Update(string oldIndexName, IIndexOptionModel model);

        /// <summary>
        /// The index must already be in the options; it is marked enabled and a background load is
        /// queued.
        /// </summary>
        public virtual void Enable(string indexName)
        {
            _datasourceOptions.CurrentValue.Indexes.TryGetValue(indexName, out var indexOptions);

            indexOptions.Status = Status.Enabled;
            StartLoadingIndex(indexName);
        }

        public virtual void Reload(string indexName)
        {
            // Removing the stored entry first leaves the queued GetOrAddAsync no existing entry
            // for this name to return.
            _dataStorage.Remove(indexName);
            _datasourceOptions.CurrentValue.Indexes.TryGetValue(indexName, out var indexOptions);

            // Notloaded is reported as "pending" by IndexService until the background load finishes.
            indexOptions.LoadingStatus = LoadingStatus.Notloaded;
            StartLoadingIndex(indexName);
        }

        public virtual void Disable(string indexName)
        {
            // LoadingStatus is reset as well, so a later Enable starts from Notloaded and the
            // index shows as pending until it loads.
            _dataStorage.Remove(indexName);
            _datasourceOptions.CurrentValue.Indexes.TryGetValue(indexName, out var indexOptions);

            indexOptions.Status = Status.Disabled;
            indexOptions.LoadingStatus = LoadingStatus.Notloaded;
        }

        public virtual void Delete(string indexName)
        {
            // A queued load that runs after this ends in the catch block, because the options
            // entry is gone, and returns without recording an error.
            _dataStorage.Remove(indexName);
            _datasourceOptions.CurrentValue.Indexes.Remove(indexName);
        }

        /// <summary>
        /// The work item runs later through the queue with the provider it is given, so it resolves
        /// storage, options and logger from a new scope instead of using this instance's fields,
        /// which belong to the scope this service came from.
        /// </summary>
        protected void StartLoadingIndex(string indexName)
        {
            _taskQueue.QueueBackgroundWorkItem(async (token, service) =>
            {
                using var scope = service.CreateScope();
                var dataStorage = scope.ServiceProvider
                    .GetRequiredService<IDataStorage>();
                var dataSourceOptions = scope.ServiceProvider
                    .GetRequiredService<IOptionsMonitor<DatasourceOptions>>();
                var logger = scope.ServiceProvider
                    .GetRequiredService<ILogger<JsonIndexService>>();
                try
                {
                    // A success clears an earlier error and its link, so the index stops reporting
                    // the old failure.
                    await dataStorage.GetOrAddAsync(indexName);
                    if (dataSourceOptions.CurrentValue.Indexes[indexName].ErrorMessage != null){
                        dataSourceOptions.CurrentValue.Indexes[indexName].ErrorMessage = null;
                        dataSourceOptions.CurrentValue.Indexes[indexName].ErrorMessageLink = null;
                    }
                }
                catch (Exception ex)
                {
                    logger.LogError($"Index {indexName} cannot be loaded. Details: {ex.Message} {Environment.NewLine} {ex.StackTrace}");
                    // An index deleted or renamed while it loaded has no options left to keep the
                    // error on.
                    if (!dataSourceOptions.CurrentValue.Indexes.ContainsKey(indexName))
                    {
                        return;
                    }
                    // The message stays on the index options, where GetAllIndexes reads it; a json
                    // index whose message mentions "format" also gets a help link.
                    dataSourceOptions.CurrentValue.Indexes[indexName].ErrorMessage = ex.Message;
                    if (dataSourceOptions.CurrentValue.Indexes[indexName].Type == "json" && ex.Message.Contains("format") )    
                        dataSourceOptions.CurrentValue.Indexes[indexName].ErrorMessageLink = "https://www.vendor.example/doc/pivot-table-connect-to-json/";
                }
            });
        }

        /// <summary>
        /// Returns a 400 ErrorModel keyed by "indexName" if the name is taken, otherwise null; the
        /// subclasses call it after their own checks.
        /// </summary>
        protected virtual ErrorModel ValidateNewIndex(string indexName)
        {
            if (_datasourceOptions.CurrentValue.Indexes.ContainsKey(indexName))
            {
                return new ErrorModel
                {
                    StatusCode = 400,
                    Errors = new Dictionary<string, string>()
                    {
                        { "indexName" , $"Index with name {indexName} already exists"}
                    }
                };
            }

            return null;
        }

        /// <summary>
        /// Keeping the same name skips the check: updating "sales" as "sales" passes, while
        /// renaming "sales" to an existing "costs" returns the 400 error.
        /// </summary>
        protected virtual ErrorModel ValidateUpdatedIndex(string indexName, string oldIndexName)
        {
            if (indexName != oldIndexName && _datasourceOptions.CurrentValue.Indexes.ContainsKey(indexName))
            {
                return new ErrorModel
                {
                    StatusCode = 400,
                    Errors = new Dictionary<string, string>()
                    {
                        { "indexName" , $"Index with name {indexName} already exists"}
                    }
                };
            }

            return null;
        }
    }
}
