/*
 * Forwards log entries to the program's log under the logger name "LocalService", mapping each
 * severity to a log level.
 */
using Codice.LogWrapper;

namespace PlasticFs.AlnoVex.Logging
{
    /// <summary>
    /// Hands the local service's entries on to the program's log.
    /// </summary>
    class LogWrapperLogger : ILogger
    {
        public void Log(LogEntry entry)
        {
            switch (entry.Severity)
            {
                case LoggingEventType.Information:
                    mLog.Info(entry.Message);
                    return;
                case LoggingEventType.Warning:
                    mLog.Warn(entry.Message);
                    return;
            }

            // Error and Fatal both reach this line, and only this level passes the entry's
            // exception along.
            mLog.Error(entry.Message, entry.Exception);
        }

        static readonly ILog mLog = LogManager.GetLogger("LocalService");
    }
}
