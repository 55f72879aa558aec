/*
 * Rate-limits log writes per string key. The first message for a key is written; later ones within
 * the interval are only counted, and the next message written for that key carries the count of
 * suppressed repeats. State lives in a static dictionary shared by all callers for the life of the
 * process.
 */
using System;
using System.Collections.Concurrent;
using Serilog;

namespace App.Helpers
{
    public static class ThrottledLog
    {
        private sealed class LogEntry
        {
            public DateTime LastLoggedUtc;
            public long Suppressed;
        }

        private static readonly ConcurrentDictionary<string, LogEntry> Entries =
            new ConcurrentDictionary<string, LogEntry>(StringComparer.Ordinal);

        public static void Warning(ILogger logger, string key, TimeSpan interval, Exception exception,
            string messageTemplate, params object[] propertyValues)
        {
            Write(logger, key, interval, exception, isError: false, messageTemplate, propertyValues);
        }

        public static void Error(ILogger logger, string key, TimeSpan interval, Exception exception,
            string messageTemplate, params object[] propertyValues)
        {
            Write(logger, key, interval, exception, isError: true, messageTemplate, propertyValues);
        }

        private static void Write(ILogger logger, string key, TimeSpan interval, Exception exception, bool isError,
            string messageTemplate, object[] propertyValues)
        {
            // A null logger returns before the entry is touched, so nothing is counted.
            if (logger == null)
                return;

            // A null key is stored as the empty string, so all null-keyed messages share one
            // throttle.
            var entry = Entries.GetOrAdd(key ?? string.Empty, _ => new LogEntry());

            long suppressed;
            // The check-and-update is locked per entry so two threads cannot both pass the
            // interval test. The log call itself runs outside the lock.
            lock (entry)
            {
                var now = DateTime.UtcNow;
                if (entry.LastLoggedUtc != default(DateTime) && now - entry.LastLoggedUtc < interval)
                {
                    entry.Suppressed++;
                    return;
                }

                suppressed = entry.Suppressed;
                entry.Suppressed = 0;
                entry.LastLoggedUtc = now;
            }

            var values = propertyValues ?? Array.Empty<object>();
            // The count becomes an extra trailing template property; for example, after three
            // suppressed warnings the next message gains the appended text with {SuppressedCount}
            // set to 3.
            if (suppressed > 0)
            {
                var extended = new object[values.Length + 1];
                Array.Copy(values, extended, values.Length);
                extended[values.Length] = suppressed;
                messageTemplate += " (подавлено повторов: {SuppressedCount})";
                values = extended;
            }

            if (isError)
                logger.Error(exception, messageTemplate, values);
            else
                logger.Warning(exception, messageTemplate, values);
        }
    }
}
