namespace PlasticFs.AlnoVex.Logging
{
    public enum LoggingEventType
    {
        Information,
        Warning,
        Error,
        Fatal
    }

    /// <summary>
    /// A sink for log entries.
    /// </summary>
    public interface ILogger
    {
        void Log(LogEntry entry);
    }
}
