/*
 * DataLoader.Load sets Pending on start, then Loaded or Failed when finished.
 */
namespace Obrevik.DataServer.Core
{
    public enum LoadingStatus
    {
        Notloaded,
        Pending,
        Loaded,
        Failed
    }
}
