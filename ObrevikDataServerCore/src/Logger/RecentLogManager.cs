using System.Collections.Concurrent;

namespace Obrevik.DataServer.Core.Logger
{
    /// <summary>
    /// Keeps the recent log lines written by ObrevikLogger; one instance serves the whole server.
    /// </summary>
    public class RecentLogManager
    {
        public ConcurrentQueue<string> RecentLogs { get; } = new ConcurrentQueue<string>();
    }
}
