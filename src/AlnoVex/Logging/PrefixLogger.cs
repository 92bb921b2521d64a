/*
 * Prepends a fixed prefix to each message and forwards a new entry with the same severity and
 * exception. With a null inner logger, entries are dropped.
 */
namespace PlasticFs.AlnoVex.Logging
{
    public class PrefixLogger : ILogger
    {
        ILogger m_Log;
        string m_Prefix;
        public PrefixLogger(string prefix, ILogger log)
        {
            m_Log = log;
            m_Prefix = prefix;
        }
        public void Log(LogEntry entry)
        {
            if (m_Log != null)
            {
                LogEntry prefixEntry = new LogEntry(entry.Severity, m_Prefix + entry.Message, entry.Exception);
                m_Log.Log(prefixEntry);
            }
        }
    }
}
