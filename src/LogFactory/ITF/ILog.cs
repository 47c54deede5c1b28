using System;

namespace MovieMaker.LogFactory.ITF
{
    public enum LogType
    {
        DEBUG,
        Info,
        Warn,
        Error,
        INFO = Info,
        WARN = Warn,
        ERROR = Error
    }

    /// <summary>
    /// The application's logger; the caller hands it in.
    /// </summary>
    public interface ILog
    {
        void Log(LogType type, string message, Exception ex = null);
    }
}
