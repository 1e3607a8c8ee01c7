/*
 * Thread-safe holding area, keyed by index name, for data kept while its index reloads; a lookup
 * miss returns null.
 */
using Obrevik.DataServer.Core.Models.Data;
using System.Collections.Concurrent;

namespace Obrevik.DataServer.Core.DataStorages
{
    internal class DataStorageCache : IDataStorageCache
    {
        private ConcurrentDictionary<string, IDataStructure> _dataStorageCache;

        public DataStorageCache()
        {
            _dataStorageCache = new ConcurrentDictionary<string, IDataStructure>();
        }

        public IDataStructure GetDataFromCache(string index)
        {
            _dataStorageCache.TryGetValue(index, out IDataStructure value);
            return value;
        }

        public void AddToCache(string index, IDataStructure dataStructure)
        {
            // TryAdd leaves an existing entry in place, so a second park for the same index keeps
            // the first copy.
            _dataStorageCache.TryAdd(index, dataStructure);
        }

        public void RemoveFromCache(string index)
        {
            _dataStorageCache.TryRemove(index, out _);
        }
    }
}
