/*
 * Receives notice that the data of a named index has changed.
 */
namespace Obrevik.DataServer.Core.DataStorages
{
    public interface IDataStorageMediator
    {
        void OnDataUpdate(string index);
    }
}
