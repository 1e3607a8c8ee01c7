/*
 * Defines two exception types for the data server; DataStorage throws ObrevikApiException when a
 * requested index is not configured.
 */
using System;

namespace Obrevik.DataServer.Core.Exceptions
{
    public class ObrevikApiException : Exception
    {
        public ObrevikApiException()
        {
        }

        public ObrevikApiException(string message) : base(message)
        {
        }

        public ObrevikApiException(string message, Exception inner) : base(message, inner)
        {
        }
    }

    /// <summary>
    /// Derives from Exception, not ObrevikApiException, so a catch for one never catches the other.
    /// </summary>
    public class ObrevikServerApiException : Exception
    {
        public ObrevikServerApiException()
        {
        }

        public ObrevikServerApiException(string message) : base(message)
        {
        }

        public ObrevikServerApiException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
