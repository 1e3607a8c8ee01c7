/*
 * Typed key-value store: lookup with TryGetValue, add-or-update, remove, plus AddNewUsing by key.
 */
namespace Obrevik.DataServer.Core.DataStorages
{
    public interface ITemporaryResponseCache
    {
        void Remove(string key);

        void AddNewUsing(string key);

        bool TryGetValue<T>(string key, out T value);

        void AddOrUpdate<T>(string key, T value);
    }
}
