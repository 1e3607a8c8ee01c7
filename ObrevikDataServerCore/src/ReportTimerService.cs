using Obrevik.DataServer.Core.Logger;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Obrevik.DataServer.Core
{
    /// <summary>
    /// Allows one report write at a time, spaced at least 3000 ms after the previously accepted
    /// one.
    /// </summary>
    internal class ReportTimerService : ITimerService
    {
        private readonly IObrevikLogger<ReportTimerService> _logger;
        private DateTime _time;
        private readonly ConcurrentQueue<string> _queue;

        public ReportTimerService(IObrevikLogger<ReportTimerService> logger)
        {
            _logger = logger;
            _queue = new ConcurrentQueue<string>();
            _time = new DateTime();
        }

        public bool PutInExecutingQueue(string hash)
        {
            // A second caller is refused at once: the check and the enqueue are one step under the
            // lock, so two callers cannot both pass. The accepted caller blocks in 250 ms steps.
            // _time starts at DateTime.MinValue, so the first call does not wait.
            lock (_queue)
            {
                if (_queue.Count >= 1)
                {
                    return false;
                }
                _queue.Enqueue(hash);
            }
            while ((DateTime.Now - _time).TotalMilliseconds < 3000)
            {
                Thread.Sleep(250);
            }
            _time = DateTime.Now;
            return true;
        }

        public void RemoveFromExecutingQueue(string hash)
        {
            string result;
            // Dequeues while the removed item equals hash. An empty queue yields null and ends the
            // loop.
            do
            {
                _queue.TryDequeue(out result);
            }
            while (hash == result);
        }

    }
}
