/*
 * Holds one immutable log record, made of a severity, a message and an optional exception, and
 * renders it as text. A null message is stored as empty, so ToString only needs an emptiness
 * check.
 */
using System;
using System.Text;

namespace PlasticFs.AlnoVex.Logging
{
    public class LogEntry
    {
        public readonly LoggingEventType Severity;
        public readonly string Message;
        public readonly Exception Exception;

        public LogEntry(LoggingEventType severity, string message, Exception exception = null)
        {
            if (message == null)
                message = string.Empty;

            Severity = severity;
            Message = message;
            Exception = exception;
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            string severityStr = string.Empty;

            // Only Error, Fatal and Warning get a label. Information and other severities print
            // the bare message.
            switch (Severity)
            {
                case LoggingEventType.Error:
                    {
                        severityStr = "Error: ";
                        break;
                    }
                case LoggingEventType.Fatal:
                    {
                        severityStr = "Fatal: ";
                        break;
                    }
                case LoggingEventType.Warning:
                    {
                        severityStr = "Warning: ";
                        break;
                    }
            }

            // With an empty message the label is dropped as well, and only the exception text is
            // written. When both are present, a line break separates them, e.g. "Error: disk
            // full", then the exception's ToString.
            if (!string.IsNullOrEmpty(Message))
            {
                sb.Append(severityStr + Message);
                if (Exception != null)
                    sb.AppendLine("");
            }

            if (Exception != null)
                sb.Append(Exception.ToString());

            return sb.ToString();
        }
    }
}
