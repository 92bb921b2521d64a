/*
 * Wraps a logger and drops entries whose severity is in the filter set, passing all others
 * through. With no severities given, nothing is dropped.
 */
using System;
using System.Collections.Generic;

namespace PlasticFs.AlnoVex.Logging
{
    public class LogFilter : ILogger
    {
        private ILogger m_Log;
        private HashSet<LoggingEventType> m_Filter;

        public LogFilter(ILogger log, params LoggingEventType[] toFilter)
        {
            m_Log = log;
            m_Filter = new HashSet<LoggingEventType>(toFilter);
        }

        public void Log(LogEntry entry)
        {
            if (m_Filter.Contains(entry.Severity))
                return;
            m_Log.Log(entry);
        }
    }
}
