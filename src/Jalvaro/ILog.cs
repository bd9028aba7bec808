using System;

namespace Jalvaro
{
    public enum LogLevel
    {
        /// <summary>
        /// Values rise with severity from Trace (0) to Critical (6). Disabled is -1, below every
        /// level.
        /// </summary>
        Disabled      = -1,
        Trace         = 0,    // Logging that aids in the development of the software
        Debug         = 1,    // Logging to assist in making sure things are working
        Performance   = 2,    // Same as debug except timing information is added.
        Information   = 3,    // Information on the application that is general in nature
        Warning       = 4,    // Something will likely to go wrong but the situation is still recoverable
        Error         = 5,    // Something went wrong and cannot be recovered without an intervention
        Critical      = 6,
        Always        = 7,    // Shown whatever the level

        Quiet         = Disabled,
        Never         = Disabled,
        Off           = Disabled,
        Verbose       = Performance,
        Info          = Information,
    }

    public delegate void LogUpdate(ILog log, ILogEntry logEntry);

    public interface ILogListener
    {
        LogLevel Level { get; set; }
        void Output(ILog log, ILogEntry logEntry);
    }

    /// <summary>
    /// Because ILog extends ILogListener, a log can itself receive entries as the listener of
    /// another log.
    /// </summary>
    public interface ILog : ILogListener, IDisposable
    {
        event LogUpdate LogUpdate;

        void Initialize(IItemContainer config);

        bool CallerInfoEnabled { get; }
        bool FileInfoEnabled { get; }
        bool ThreadEnabled { get; set; }

        bool IsEnabled(LogLevel Level);

        void Report(DateTime timeStamp, LogLevel LogLevel, string message, Exception exception, int skipFrames, params object[] parameters);

        void Report(ILogEntry logEntry);

        void Trace(string message);
        void Trace(string message, params object[] parameters);

        void Debug(string message);
        void Debug(string message, params object[] parameters);

        void Performance(string message);
        void Performance(string message, params object[] parameters);

        void Info(string message);
        void Info(string message, params object[] parameters);

        void Warning(string message);
        void Warning(string message, params object[] parameters);
        /// <summary>
        /// Only Warning, Error and Critical have overloads taking an exception.
        /// </summary>
        void Warning(Exception exception);
        void Warning(Exception exception, string message, params object[] parameters);

        void Error(string message);
        void Error(string message, params object[] parameters);
        void Error(Exception exception);
        void Error(Exception exception, string message, params object[] parameters);

        void Critical(string message);
        void Critical(string message, params object[] parameters);
        void Critical(Exception exception);
        void Critical(Exception exception, string message, params object[] parameters);
    }
}
