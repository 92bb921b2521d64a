/*
 * Shorthand methods that build a LogEntry from the given parts and pass it to ILogger.Log.
 */
using System;

namespace PlasticFs.AlnoVex.Logging
{
    public static class LoggerExtensions
    {
        public static void Log(this ILogger logger,
            LoggingEventType severity,
            string message,
            Exception exception = null)
        {
            logger.Log(new LogEntry(severity, message, exception));
        }

        public static void Log(this ILogger logger,
            string message)
        {
            // A bare message is logged at Information severity.
            logger.Log(new LogEntry(LoggingEventType.Information, message));
        }

        public static void Log(this ILogger logger,
            Exception exception)
        {
            // Uses the exception's own Message as the entry text, at Error severity. A null
            // exception throws NullReferenceException here.
            logger.Log(new LogEntry(
                LoggingEventType.Error, exception.Message, exception));
        }

        public static void Error(this ILogger logger, string message)
        {
            // Error severity with no exception attached.
            logger.Log(new LogEntry(LoggingEventType.Error, message));
        }

        public static void Error(this ILogger logger,
            Exception exception,
            string message)
        {
            logger.Log(new LogEntry(LoggingEventType.Error, message, exception));
        }
    }
}
