/*
 * Gets, creates or removes a per-index in-memory response cache.
 */
using Microsoft.Extensions.Caching.Memory;

namespace Obrevik.DataServer.Core.DataStorages
{
    public interface ICacheManager
    {
        void RemoveResponseCache(string index);

        IMemoryCache GetOrAddResponseCache(string index);
    }
}
