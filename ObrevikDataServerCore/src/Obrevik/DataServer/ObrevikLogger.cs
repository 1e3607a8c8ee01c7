using System;
using Microsoft.Extensions.Logging;

namespace Obrevik.DataServer
{
    /// <summary>
    /// Class is a wrapper on standard logger system
    /// </summary>
    public class ObrevikLogger<T> : Core.Logger.IObrevikLogger<T>
    {
        /// <summary>
        /// The instance of real logger
        /// </summary>
        private readonly ILogger<T> _logger;

        /// <summary>
        /// Instance of recentLogManager, that stores recent logs
        /// </summary>
        private readonly Core.Logger.RecentLogManager _recentLogManager;

        /// <summary>
        /// Initializes a new instance of the <see cref="ObrevikLogger{T}"/> class.
        /// </summary>
        /// <param name="logger">The logger.</param>
        /// <param name="recentLogManager">The recent log manager.</param>
        public ObrevikLogger(ILogger<T> logger, Core.Logger.RecentLogManager recentLogManager)
        {
            _logger = logger;
            _recentLogManager = recentLogManager;
        }

        /// <summary>
        /// Logs the debug message.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="args">The arguments.</param>
        public void LogDebug(string message, params string[] args)
        {
            // Debug messages go only to the underlying logger and are never kept in the recent-log
            // buffer.
            _logger?.LogDebug(message, args);
            // Do not push it to recent logs
        }

        /// <summary>
        /// Logs information.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="args">The arguments.</param>
        public void LogInformation(string message, params string[] args)
        {
            // The buffer receives the raw message template, not the text formatted with args, and
            // it is filled even when _logger is null.
            AddToRecentLogs(message, "INFO");
            _logger?.LogInformation(message, args);
        }

        /// <summary>
        /// Writes the warning message
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="args">The arguments.</param>
        public void LogWarning(string message, params string[] args)
        {
            AddToRecentLogs(message, "WARN");
            _logger?.LogWarning(message, args);
        }

        /// <summary>
        /// Logs the error.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="args">The arguments.</param>
        public void LogError(string message, params string[] args)
        {
            AddToRecentLogs(message, "ERROR");
            _logger?.LogError(message, args);
        }

        /// <summary>
        /// Logs the critical error.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="args">The arguments.</param>
        public void LogCritical(string message, params string[] args)
        {
            AddToRecentLogs(message, "FATAL");
            _logger?.LogCritical(message, args);
        }

        /// <summary>
        /// Formats the message and adds it to recent logs
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="level">The level of error.</param>
        private void AddToRecentLogs(string message, string level)
        {
            // Ensure that we have less than 1000 recent logs
            while (_recentLogManager.RecentLogs.Count >= 1000)
            {
                // The oldest entries are dropped first. At a count of 1000, one dequeue leaves
                // 999, so the enqueue below brings the buffer back to at most 1000.
                _recentLogManager.RecentLogs.TryDequeue(out _);
            }
            // This is local server time at one-second precision, with no time zone written.
            string date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // Each entry holds four pipe-separated parts: timestamp, level tag (INFO, WARN, ERROR
            // or FATAL), the full type name of T, then the message.
            string recentLog = $"{date}|{level}|{typeof(T).FullName}|{message}";
            _recentLogManager.RecentLogs.Enqueue(recentLog);
        }
    }
}
