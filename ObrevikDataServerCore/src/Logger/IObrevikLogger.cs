/*
 * Logs a message with string arguments at one of five levels, from debug to critical; T types the
 * logger.
 */
namespace Obrevik.DataServer.Core.Logger
{
    public interface IObrevikLogger<T>
    {
        void LogDebug(string message, params string[] args);

        void LogInformation(string message, params string[] args);

        void LogWarning(string message, params string[] args);

        void LogError(string message, params string[] args);

        void LogCritical(string message, params string[] args);
    }
}
