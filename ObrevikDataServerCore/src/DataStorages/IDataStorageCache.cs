/*
 * Holds data structures keyed by index name, with synchronous get, add and remove operations.
 */
using Obrevik.DataServer.Core.Models;
using Obrevik.DataServer.Core.Models.Data;

namespace Obrevik.DataServer.Core.DataStorages
{
    public interface IDataStorageCache
    {
        IDataStructure GetDataFromCache(string index);

        void AddToCache(string index, IDataStructure dataStructure);

        void RemoveFromCache(string index);
    }
}
