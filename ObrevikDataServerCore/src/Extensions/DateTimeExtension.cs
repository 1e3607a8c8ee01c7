/*
 * Converts dates to Unix time in whole milliseconds, passing null through for nullable dates.
 */
using System;

namespace Obrevik.DataServer.Core.Extensions
{
    internal static class DateTimeExtension
    {
        internal static double ToUnixTimestamp(this DateTime date)
        {
            DateTime realUnixStart = new DateTime(1970, 1, 1, 0, 0, 0, 0);
            // Local times are converted to UTC first, while Unspecified and Utc are taken as UTC,
            // so 1970-01-01 00:00:01.5 UTC gives 1500.
            TimeSpan span = date.Kind == DateTimeKind.Local ? date.ToUniversalTime() - realUnixStart : date - realUnixStart;
            return Math.Floor(span.TotalMilliseconds);
        }

        internal static double? ToUnixTimestamp(this DateTime? date)
        {
            if (date.HasValue)
            {
                return date.Value.ToUnixTimestamp();
            }

            return null;
        }
    }
}
