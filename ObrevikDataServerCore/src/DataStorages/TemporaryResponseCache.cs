/*
 * Shares cached responses between users by key and removes each response only when its last user
 * releases it. AddOrUpdate stores a value and counts one user, and AddNewUsing counts another user
 * without storing anything. Remove counts one user off and deletes the value once the count would
 * reach zero. TryGetValue reads without changing the count, and the values have no expiry of their
 * own.
 */
using System.Collections.Generic;
using System.Threading;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Primitives;
using System.Collections.Concurrent;

namespace Obrevik.DataServer.Core.DataStorages
{
    internal class TemporaryResponseCache : ITemporaryResponseCache
    {
        private readonly IMemoryCache _responseCaches;
        private readonly ConcurrentDictionary<string, int> _userCounts;
        private readonly ConcurrentDictionary<string, SemaphoreSlim> _locks = new ConcurrentDictionary<string, SemaphoreSlim>();

        public TemporaryResponseCache()
        {
            _responseCaches = new MemoryCache(new MemoryCacheOptions());
            _userCounts = new ConcurrentDictionary<string, int>();
        }

        /// <summary>
        /// Remove on a key with no recorded count does nothing.
        /// </summary>
        public void Remove(string key)
        {
            var keyLock = _locks.GetOrAdd(key, k => new SemaphoreSlim(1, 1));
            keyLock.Wait();
            try
            {
                // The count is taken out and put back as count minus one, under the per-key lock,
                // so two Remove calls cannot both see the same count. Users that AddNewUsing or
                // AddOrUpdate registered meanwhile are added to it, not lost.
                if (_userCounts.TryRemove(key, out int count))
                {
                    // For example, AddOrUpdate then AddNewUsing give a count of 2. The first
                    // Remove puts back 1, and the second deletes the value and leaves no count.
                    if (count <= 1)
                    {
                        _responseCaches.Remove(key);
                    }
                    else
                    {
                        count--;
                        _userCounts.AddOrUpdate(key, count, (i, added) => added + count);
                    }
                }
            }
            finally
            {
                keyLock.Release();
            }
        }

        public bool TryGetValue<T>(string key, out T value)
        {
            if (_responseCaches.TryGetValue(key, out T val))
            {
                value = val;
                return true;
            }
            else
            {
                value = default;
                return false;
            }
        }

        public void AddOrUpdate<T>(string key, T value)
        {
            _responseCaches.Set(key, value);
            _userCounts.AddOrUpdate(key, 1, (i, old) => old + 1);
        }

        public void AddNewUsing(string key)
        {
            _userCounts.AddOrUpdate(key, 1, (i, old) => old + 1);
        }
    }
}
