/*
 * Sends each log entry to several loggers, in the order they were passed; the constructor copies
 * them into its own list.
 */
using System.Collections.Generic;

namespace PlasticFs.AlnoVex.Logging
{
    public class LogChain : ILogger
    {
        private List<ILogger> m_Logs;

        public LogChain(params ILogger[] LogChains)
        {
            m_Logs = new List<ILogger>(LogChains);
        }

        public void Log(LogEntry entry)
        {
            foreach (ILogger log in m_Logs)
            {
                log.Log(entry);
            }
        }
    }
}
