/*
 * Forwards each data update for an index to the cache manager, which drops that index's response
 * cache.
 */
namespace Obrevik.DataServer.Core.DataStorages
{
    public class DataStorageMediator : IDataStorageMediator
    {
        public ICacheManager _cacheManager;

        public DataStorageMediator(ICacheManager cacheManager)
        {
            _cacheManager = cacheManager;
        }
        public void OnDataUpdate(string index)
        {
            _cacheManager.RemoveResponseCache(index);
        }
    }
}
