using Obrevik.DataServer.Core.DataStorages;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Primitives;
using Microsoft.Extensions.Options;
using System.Collections.Concurrent;

namespace Obrevik.DataServer.Core.DataStorages
{
    /// <summary>
    /// Keeps one response cache per index so a data update can drop all of that index's responses
    /// at once.
    /// </summary>
    public class MemoryCacheManager : ICacheManager
    {
        private readonly ConcurrentDictionary<string, IMemoryCache> _responseCaches;
        private readonly DataStorageOptions _dataStorageOptions;

        public MemoryCacheManager(IOptions<DataStorageOptions> dataStorageOptions)
        {
            _responseCaches = new ConcurrentDictionary<string, IMemoryCache>();
            _dataStorageOptions = dataStorageOptions.Value;
        }

        public void RemoveResponseCache(string index)
        {
            // The removed cache is emptied, not disposed, since a request may still hold it, and
            // the next GetOrAddResponseCache call creates an empty one.
            if (_responseCaches.TryRemove(index, out IMemoryCache value))
            {
                ((MemoryCache)value).Clear();
            }
        }

        public IMemoryCache GetOrAddResponseCache(string index)
        {
            // Because SizeLimit is set, every entry added to these caches must declare a Size, or
            // MemoryCache throws.
            return _responseCaches.GetOrAdd(index, key => new MemoryCache(new MemoryCacheOptions()
            {
                // Sets cache size limit for all memory caches
                SizeLimit = _dataStorageOptions.CacheSizeLimit
            }));
        }
    }
}
