/*
 * Keeps one loaded data set per index name in a private memory cache. Each set is loaded on first
 * request under a per-key lock and reloaded from a post-eviction callback when its entry expires.
 * The interval comes from the index's RefreshTime, else the global DataRefreshTime, with zero
 * meaning no expiry. During a reload the old data can be parked in the data storage cache so
 * GetOrAddAsync keeps serving it. Reloads, failed reloads and removals tell the mediator to drop
 * that index's response cache.
 */
using Obrevik.DataServer.Core.DataLoaders;
using Obrevik.DataServer.Core.Exceptions;
using Obrevik.DataServer.Core.Logger;
using Obrevik.DataServer.Core.Models.Data;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Obrevik.DataServer.Core.DataStorages
{
    public class DataStorage : IDataStorage
    {
	    private readonly IMemoryCache _memoryCache;
        private readonly IDataStorageMediator _dataStorageMediator;
        private readonly IDataStorageCache _dataStorageCache;
        private readonly IServiceProvider _services;
        private readonly IObrevikLogger<DataStorage> _logger;
        /// <summary>
        /// One semaphore per index name, created on first miss and never removed, so concurrent
        /// misses on one index wait for a single load while other indexes load in parallel.
        /// </summary>
        private readonly ConcurrentDictionary<object, SemaphoreSlim> _locks = new ConcurrentDictionary<object, SemaphoreSlim>();

        public DataStorage(IServiceProvider services, IDataStorageMediator dataStorageMediator, IDataStorageCache dataStorageCache, IObrevikLogger<DataStorage> logger = null)
        {
            _memoryCache = new MemoryCache(new MemoryCacheOptions());
            _dataStorageMediator = dataStorageMediator;
            _dataStorageCache = dataStorageCache;
            _services = services;
            _logger = logger;
        }

        public async Task<IDataStructure> GetOrAddAsync(string cacheKey)
        {
            if (!_memoryCache.TryGetValue(cacheKey, out IDataStructure data))
            {
                // A copy parked while the index reloads is served instead of starting a second load.
                data = _dataStorageCache.GetDataFromCache(cacheKey);
                if (data != null)
                {
                    return data;
                }

                var keyLock = _locks.GetOrAdd(cacheKey, k => new SemaphoreSlim(1, 1));
                await keyLock.WaitAsync();
                try
                {
                    // Checked again under the lock, since a waiter that got in first may already
                    // have loaded and stored the data.
                    if (!_memoryCache.TryGetValue(cacheKey, out data))
                    {
                        _logger?.LogInformation($"Start loading index { cacheKey }");

                        using (var scope = _services.CreateScope())
                        {
                            var services = scope.ServiceProvider;
                            var dataLoader = services.GetService<IDataLoader>();
                            data = dataLoader.Load(cacheKey);

                            var datasourceOptions = services.GetService<IOptionsMonitor<DatasourceOptions>>()
                                                            .CurrentValue;
                            var dataStorageOptions = services.GetService<IOptionsMonitor<DataStorageOptions>>()
                                                            .CurrentValue;

                            // Checked only after the load, so an unknown index throws here with
                            // nothing cached, and the finally still releases the lock.
                            if (!datasourceOptions.Indexes.ContainsKey(cacheKey))
                            {
                                throw new ObrevikApiException("Index with name \"" + cacheKey + "\" was not found.");
                            }

                            // For example, RefreshTime 15 expires and reloads every 15 minutes and
                            // RefreshTime 0 never expires. A null RefreshTime falls back to
                            // DataRefreshTime, where 0 also means no expiry. Entries stored
                            // without options never get the reload callback.
                            if (datasourceOptions.Indexes[cacheKey].RefreshTime != null)
                            {
                                if (datasourceOptions.Indexes[cacheKey].RefreshTime != 0)
                                {
                                    _memoryCache.Set(cacheKey, data, GetMemoryCacheEntryOptions(datasourceOptions.Indexes[cacheKey].RefreshTime.Value));
                                }
                                else
                                {
                                    _memoryCache.Set(cacheKey, data);
                                }
                            }
                            else if (dataStorageOptions.DataRefreshTime != 0)
                            {
                                _memoryCache.Set(cacheKey, data, GetMemoryCacheEntryOptions(dataStorageOptions.DataRefreshTime));
                            }
                            else
                            {
                                _memoryCache.Set(cacheKey, data);
                            }
                        }
                    }
                }
                finally
                {
                    keyLock.Release();
                }
            }
            return data;
        }

        /// <summary>
        /// Clears the dependent response cache and any parked copy as well, so neither responses
        /// built from the removed data nor the data itself are served.
        /// </summary>
        public void Remove(string key)
        {
            // Eviction here has reason Removed, so the callback skips its reload branch and the
            // next GetOrAddAsync loads the index afresh.
            _memoryCache.Remove(key);
            _dataStorageCache.RemoveFromCache(key);
            _dataStorageMediator.OnDataUpdate(key);
        }

        private MemoryCacheEntryOptions GetMemoryCacheEntryOptions(int expireInMinutes = 60)
        {
            DateTime absoluteExpirationTime = DateTime.Now.AddMinutes(expireInMinutes);
            // Absolute expiration is only noticed when the cache is touched. This token fires on
            // its own timer 0.01 minutes later, for example at 60 min 0.6 s for 60, so the entry
            // is evicted and reloaded even if no request reads it.
            var cancellationTokenSource = new CancellationTokenSource(TimeSpan.FromMinutes(expireInMinutes + 0.01));
            var cancellationChangeToken = new CancellationChangeToken(cancellationTokenSource.Token);
            var memoryOption = new MemoryCacheEntryOptions();
            memoryOption.SetAbsoluteExpiration(absoluteExpirationTime);
            memoryOption.AddExpirationToken(cancellationChangeToken);
            memoryOption.PostEvictionCallbacks.Add(new PostEvictionCallbackRegistration
            {
                EvictionCallback = (object key, object value, EvictionReason reason, object state) =>
                    {
                        using (var scope = _services.CreateScope())
                        {
                            var services = scope.ServiceProvider;
                            var datasourceOptions = services.GetService<IOptionsMonitor<DatasourceOptions>>()
                                                            .CurrentValue;
                            var dataStorageOptions = services.GetService<IOptionsMonitor<DataStorageOptions>>()
                                                            .CurrentValue;

                            // Only expiry reloads; Removed or Replaced evictions, as from Remove
                            // or a later Set, do nothing but GC.Collect.
                            if (reason == EvictionReason.TokenExpired || reason == EvictionReason.Expired)
                            {
                                // Parked before the slow load so that GetOrAddAsync, now missing
                                // the memory cache, returns the old data instead of starting a
                                // second load. TryAdd keeps any copy already parked.
                                if (dataStorageOptions.KeepDataOnRefresh)
                                {
                                    _dataStorageCache.AddToCache((string)key, (IDataStructure)value);
                                }

                                DateTime start = DateTime.Now;
                                IDataStructure newData = null;
                                // A failed load is logged and the response cache dropped, but the
                                // exception stops here so the old value is put back below.
                                try
                                {
                                    newData = services.GetService<IDataLoader>().Load(key as string);
                                }
                                catch (Exception e)
                                {
                                    _dataStorageMediator.OnDataUpdate(key as string);
                                    _logger?.LogError(string.Format("Cannot reload index {0}. Details: {1}", key, e.Message));
                                }
                                if (newData != null)
                                {
                                    // Uses the interval captured when these options were built.
                                    // The options read above only decide KeepDataOnRefresh, so a
                                    // changed RefreshTime is not picked up by this cycle.
                                    _memoryCache.Set(key, newData, GetMemoryCacheEntryOptions(expireInMinutes));
                                    if (dataStorageOptions.KeepDataOnRefresh)
                                    {
                                        // Dropped only after the new data is stored, so readers
                                        // never fall through to a fresh load in between.
                                        _dataStorageCache.RemoveFromCache((string)key);
                                    }
                                    _dataStorageMediator.OnDataUpdate(key as string);
                                    TimeSpan elapsed = DateTime.Now - start;
                                    _logger?.LogInformation(string.Format("Index {0} was reloaded in {1} seconds", key as string, elapsed.TotalSeconds));
                                }
                                else
                                {
                                    // Whether the load threw or returned null, the old value is
                                    // stored again and the next attempt comes one interval later.
                                    _memoryCache.Set(key, value, GetMemoryCacheEntryOptions(expireInMinutes));
                                    _logger?.LogInformation($"Data was not reloaded");
                                }
                            }
                            GC.Collect();
                        }
                    },
            });
            return memoryOption;
        }
    }
}
