/*
 * Asynchronously gets or adds the data structure for a cache key, and removes entries by key.
 */
using System.Threading.Tasks;
using Obrevik.DataServer.Core.Models;
using Obrevik.DataServer.Core.Models.Data;

namespace Obrevik.DataServer.Core.DataStorages
{
    public interface IDataStorage
    {
        Task<IDataStructure> GetOrAddAsync(string cacheKey);

        void Remove(string key);
    }
}
