// Stand-in for the client library's logging wrapper: hands every call on to log4net.
using System;
using System.IO;

namespace Codice.LogWrapper
{
    public interface ILog
    {
        bool IsDebugEnabled();
        bool IsInfoEnabled();
        void Debug(object message);
        void Info(object message);
        void Warn(object message);
        void Error(object message);
        void Error(object message, Exception ex);
        void DebugFormat(string format, params object[] args);
        void InfoFormat(string format, params object[] args);
        void WarnFormat(string format, params object[] args);
        void ErrorFormat(string format, params object[] args);
    }

    public static class LogManager
    {
        public static ILog GetLogger(string name)
        {
            return new Log4NetLog(log4net.LogManager.GetLogger(typeof(LogManager).Assembly, name));
        }

        class Log4NetLog : ILog
        {
            internal Log4NetLog(log4net.ILog log)
            {
                mLog = log;
            }

            public bool IsDebugEnabled() { return mLog.IsDebugEnabled; }
            public bool IsInfoEnabled() { return mLog.IsInfoEnabled; }
            public void Debug(object message) { mLog.Debug(message); }
            public void Info(object message) { mLog.Info(message); }
            public void Warn(object message) { mLog.Warn(message); }
            public void Error(object message) { mLog.Error(message); }
            public void Error(object message, Exception ex) { mLog.Error(message, ex); }
            public void DebugFormat(string format, params object[] args) { mLog.DebugFormat(format, args); }
            public void InfoFormat(string format, params object[] args) { mLog.InfoFormat(format, args); }
            public void WarnFormat(string format, params object[] args) { mLog.WarnFormat(format, args); }
            public void ErrorFormat(string format, params object[] args) { mLog.ErrorFormat(format, args); }

            readonly log4net.ILog mLog;
        }
    }

    public static class Configurator
    {
        public static void ConfigureAndWatch(string configFile)
        {
            log4net.Config.XmlConfigurator.ConfigureAndWatch(
                log4net.LogManager.GetRepository(typeof(LogManager).Assembly), new FileInfo(configFile));
        }
    }
}
