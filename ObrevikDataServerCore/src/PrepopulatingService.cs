/*
 * Walks the index entries of the options monitor's current datasource settings and awaits the data
 * storage's GetOrAddAsync for each enabled key in turn, so the loads run one after another rather
 * than in parallel.
 */
using System;
using System.Threading.Tasks;
using Obrevik.DataServer.Core.DataStorages;
using Obrevik.DataServer.Core.Logger;
using Microsoft.Extensions.Options;

namespace Obrevik.DataServer.Core
{
    /// <summary>
    /// Loads every enabled index as the server starts; an index that fails is logged and the
    /// next one is loaded.
    /// </summary>
    internal class PrepopulatingService : IPrepopulatingService
    {
        private readonly IDataStorage _dataStorage;
        private readonly IOptionsMonitor<DatasourceOptions> _datasourceOptions;
        private readonly IObrevikLogger<PrepopulatingService> _logger;

        public PrepopulatingService(IDataStorage dataStorage, IOptionsMonitor<DatasourceOptions> datasourceOptions,
            IObrevikLogger<PrepopulatingService> logger)
        {
            _dataStorage = dataStorage;
            _datasourceOptions = datasourceOptions;
            _logger = logger;
        }

        public async Task Prepopulate()
        {
            // CurrentValue is read once, when the loop starts, and each entry's key is the name
            // passed to GetOrAddAsync.
            foreach (var index in _datasourceOptions.CurrentValue.Indexes)
            {
                // Any entry whose Status is not Enabled is left untouched, so its LoadingStatus
                // stays as it was.
                if (index.Value.Status != Status.Enabled)
                {
                    continue;
                }
                try
                {
                    await _dataStorage.GetOrAddAsync(index.Key);
                }
                catch (Exception ex)
                {
                    // Only the exception's message is logged, not its stack trace.
                    _logger.LogError($"Index {index.Key} cannot be loaded. Details: {ex.Message}");
                }
            }
        }
    }
}
