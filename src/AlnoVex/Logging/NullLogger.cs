/*
 * A singleton logger that discards every entry; the private constructor leaves Instance as the
 * only way to get one.
 */
namespace PlasticFs.AlnoVex.Logging
{
    public class NullLogger : ILogger
    {
        static ILogger m_Instance = new NullLogger();
        public static ILogger Instance
        {
            get { return m_Instance; }
        }

        NullLogger()
        {
        }

        public void Log(LogEntry entry)
        {
        }
    }
}
