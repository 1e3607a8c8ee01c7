/*
 * Puts a hash in or takes it out of the executing queue; putting returns a bool.
 */
namespace Obrevik.DataServer.Core
{
    public interface ITimerService
    {
        bool PutInExecutingQueue(string hash);

        void RemoveFromExecutingQueue(string hash);
    }
}
