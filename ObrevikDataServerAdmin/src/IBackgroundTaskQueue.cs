/*
 * Contract for queuing work items that take a cancellation token and a service provider, and for
 * awaiting the next one.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Obrevik.DataServer.Admin
{
    public interface IBackgroundTaskQueue
    {
        void QueueBackgroundWorkItem(Func<CancellationToken, IServiceProvider, Task> workItem);

        Task<Func<CancellationToken, IServiceProvider, Task>> DequeueAsync(
            CancellationToken cancellationToken);
    }
}
