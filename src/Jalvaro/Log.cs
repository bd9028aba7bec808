/*
 * Central logger: each report is filtered by level, built into a LogEntry with a formatted message
 * and optional caller and file details read from the stack, and passed to the LogUpdate handlers.
 * With ThreadEnabled on, entries go through a blocking queue drained by a background worker;
 * otherwise handlers run on the reporting thread. Initialize binds Level to an item in a
 * configuration container and follows later sets of that item through the container's events. Each
 * convenience method checks the level and that a handler exists before doing any work, and passes
 * 2 as skipFrames so the stack walk lands on its caller.
 */
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Diagnostics;
using System.Threading;
using System.Runtime.CompilerServices;
using System.Globalization;

namespace Jalvaro
{
    public class Log : ILog, ILogListener, IDisposable
    {
        /// <summary>
        /// Non-null while the worker should run; Report and the worker loop both read it, and
        /// ThreadEnabled clears it under the queue lock to stop queuing.
        /// </summary>
        private Thread _thread;
        private CancellationTokenSource _tokenSource;
        /// <summary>
        /// Also serves as the lock object that pairs Report's worker check with shutdown.
        /// </summary>
        private BlockingCollection<ILogEntry> _queue;
        private ItemContainer _section;
        private Item _levelItem;
                
        /// <summary>
        /// Frames in these three assemblies (the core library, the one holding
        /// System.Diagnostics.Debug, and LINQ) are skipped in the stack walk, so a call routed
        /// through framework code is credited to the first frame outside them.
        /// </summary>
        private static readonly Assembly mscorlib = "".GetType().Assembly;
        private static readonly Assembly system = typeof(Debug).Assembly;
        private static readonly Assembly linq = typeof(System.Linq.Enumerable).Assembly;

        public static readonly ILog Instance = new Log();
        private LogUpdate _logUpdate;
        private bool _callerInfoEnabled;
        private bool _fileInfoEnabled;
        /// <summary>
        /// Entries below this level are dropped; Quiet drops everything.
        /// </summary>
        private LogLevel _minimumLogLevel;

        /// <summary>
        /// Uses enum order, Trace 0 up to Critical 6: with Level Info (3), Warning (4) passes and
        /// Debug (1) is dropped. Quiet is -1, the lowest value, so it needs its own check to
        /// silence everything; an entry whose level is Quiet is below any other Level and is
        /// dropped too.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool IsEnabled(LogLevel level)
        {
            if (level < Level || LogLevel.Quiet == Level)
            {
                return false;
            }
            return true;
        }

        /// <summary>Controls whether data is included that identifies the origin of the status data.</summary>
        public bool CallerInfoEnabled { get { return _callerInfoEnabled; } set { _callerInfoEnabled = value; } }

        /// <summary>Controls whether data is included that identifies the source file.</summary>
        public bool FileInfoEnabled { get { return _fileInfoEnabled; } set { _fileInfoEnabled = value; } }

        /// <summary>Determines the level of status data to be processed.</summary>
        public LogLevel Level { get { return _minimumLogLevel; } set { _minimumLogLevel = value; } }

        /// <summary>
        /// Turning on creates a fresh token source and a background worker, which won't keep the
        /// process alive; turning on again while running does nothing. Turning off cancels the
        /// token and waits in Join until the worker has drained the queue and exited, then disposes
        /// the source.
        /// </summary>
        public bool ThreadEnabled 
        { 
            get 
            {
                if (null != _thread)
                {
                    return true;
                }
                return false;
            } 
            set 
            { 
                if (value)
                {
                    if (null == _thread)
                    {
                        this._tokenSource = new CancellationTokenSource();
                        this._thread = new Thread(ThreadStart);
                        this._thread.IsBackground = true;
                        this._thread.Start();
                    }
                }
                else
                {
                    if (null != _thread)
                    {
                        Thread t = this._thread;
                        lock (this._queue)
                        {
                            this._thread = null;
                        }
                        this._tokenSource.Cancel();
                        // Join returns only after the worker's drain, so the token source is
                        // disposed once nothing waits on it.
                        t.Join();
                        this._tokenSource.Dispose();
                        _tokenSource = null;
                    }
                }
            } 
        }

        /// <summary>
        /// Lock-free add and remove: the new delegate list is swapped in with CompareExchange, and
        /// the loop retries with the fresh value whenever another thread changed the field in
        /// between, so no subscription is lost.
        /// </summary>
        public event LogUpdate LogUpdate 
        { 
            add 
            {
                LogUpdate current = this._logUpdate;
                LogUpdate expected;
                do
                {
                    expected = current;
                    LogUpdate combined = (LogUpdate)System.Delegate.Combine(expected, value);
                    current = System.Threading.Interlocked.CompareExchange<LogUpdate>(ref this._logUpdate, combined, expected);

                } while (current != expected);
            } 
            remove 
            {
                LogUpdate current = this._logUpdate;
                LogUpdate expected;
                do
                {
                    expected = current;
                    LogUpdate removed = (LogUpdate)System.Delegate.Remove(expected, value);
                    current = System.Threading.Interlocked.CompareExchange<LogUpdate>(ref this._logUpdate, removed, expected);

                } while (current != expected);
            } 
        }

        /// <summary>
        /// Defaults: caller info on, file info off, level Info, and no worker until ThreadEnabled
        /// is set.
        /// </summary>
        public Log()
        {
            _queue = new BlockingCollection<ILogEntry>();
            CallerInfoEnabled = true;
            FileInfoEnabled = false;
            Level = LogLevel.Info;
        }

        /// <summary>
        /// config must be an ItemContainer or the cast throws. Calling again moves the subscription
        /// to the new container. A missing Key.Quiet item is created holding the current Level; an
        /// existing one is kept, but Level is not read from it until that item is next set.
        /// </summary>
        public void Initialize(IItemContainer config)
        {
            if (null != _section)
            {
                _section.Events.Unsubscribe(this, ItemEvent.Set, itemSet);
            }

            _section = (ItemContainer)config;
            _levelItem = _section.GetItem(Key.Quiet);
            if (null == _levelItem)
            {
                _levelItem = _section.Set(Key.Quiet, Level);
            }
            _section.Events.Subscribe(this, ItemEvent.Set, itemSet);
        }

        private bool itemSet(object subscriber, string id, ItemEvent itemEvent, Item updatedItem)
        {
            // Reference comparison: only sets of the exact item found in Initialize change Level,
            // and its value must be a boxed LogLevel or int for the cast. Every event returns
            // true.
            if ((object)updatedItem == (object)_levelItem)
            {
                Level = (LogLevel)updatedItem.Value;
            }
            return true;
        }

        /// <summary>
        /// Loops until _thread is cleared and the queue is empty. Take blocks until an entry
        /// arrives or the token is cancelled; on cancellation the inner loop dispatches whatever is
        /// left, after which the outer condition ends the loop.
        /// </summary>
        private void ThreadStart()
        {
            while (null != this._thread || this._queue.Count > 0)
            {
                try
                {
                    ILogEntry le = this._queue.Take(this._tokenSource.Token);
                    Dispatch(le);
                }
                catch (OperationCanceledException)
                {
                    // Empty out the queue before dying.
                    while (this._queue.Count > 0)
                    {
                        ILogEntry le;
                        if (!this._queue.TryTake(out le))
                        {
                            break;
                        }
                        Dispatch(le);
                    }
                }
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void Dispatch(ILogEntry le)
        {
            // The delegate is read once, so a concurrent subscribe or unsubscribe can't change the
            // list mid-loop; each handler gets its own try, so one that throws doesn't stop the
            // rest.
            LogUpdate handlers = _logUpdate;
            if (null != handlers)
            {
                foreach (LogUpdate handler in handlers.GetInvocationList())
                {
                    try
                    {
                        handler(this, le);
                    }
                    catch (Exception)
                    {
                        // ignore all exceptions thrown by the receiver
                    }
                }
            }
        }

        public void Dispose()
        {
            // The worker is stopped after unsubscribing, and queued entries are still delivered
            // before Dispose returns.
            if (null != _section)
            {
                _section.Events.Unsubscribe(this, ItemEvent.Set, itemSet);
            }

            this.ThreadEnabled = false;
        }

        /// <summary>
        /// Lets this logger listen to another: the entry is re-reported through this instance's own
        /// level filter, handlers and queue.
        /// </summary>
        public void Output(ILog log, ILogEntry logEntry)
        {
            // This code is not interested in the log.
            Report(logEntry);
        }

        /// <summary>
        /// skipFrames counts from this method's own frame: frame 0 is this method, 1 the
        /// convenience method, 2 its caller, which is why those methods pass 2.
        /// </summary>
        public void Report(DateTime timeStamp, LogLevel logLevel, string message, Exception exception, int skipFrames, params object[] parameters)
        {
            // Returning early skips building the entry and the stack walk when the level is off or
            // no handler listens.
            if (!IsEnabled(logLevel) || (null == _logUpdate))
            {
                return;
            }

            LogEntry le = new LogEntry();
            // Converted to UTC whatever kind of time was passed.
            le.TimeStamp = timeStamp.ToUniversalTime();
            le.Level = logLevel;
            le.Exception = exception;
            le.ThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId.ToString(NumberFormatInfo.InvariantInfo);

            // Implement Message formatting.
            if (null != parameters && 0 != parameters.Length)
            {
                // A message that doesn't match its arguments, e.g. "{1}" with one parameter, falls
                // back to the raw text; with no parameters the message is used unformatted, so its
                // braces stay as written.
                try
                {
                    le.Message = String.Format(CultureInfo.InvariantCulture, message, parameters);
                }
                catch (FormatException)
                {
                    le.Message = message;
                }
            }
            else
            {
                le.Message = message;
            }

            // populate file information if configured to.
            if (FileInfoEnabled || CallerInfoEnabled)
            {
                // create StackTrace that gets file name and line number
                // Note: Stack trace will be broken if an obfuscator is ever used
                // Build the StackTrace and Stack Frame object(s)
                StackFrame stackFrame = new StackFrame(skipFrames, true);
                StackFrame firstFrame = stackFrame;
                try
                {
                    Assembly a = stackFrame.GetMethod().Module.Assembly;
                    // Climbs past frames in the skipped assemblies or in any method named Report,
                    // so a report made through another Report overload is still credited to the
                    // real caller; if the walk throws, as when GetMethod returns null at the top
                    // of the stack, the first frame is used.
                    while (mscorlib == a || (system == a || (linq == a || "Report" == stackFrame.GetMethod().Name)))
                    {
                        stackFrame = new StackFrame(++skipFrames, true);
                        a = stackFrame.GetMethod().Module.Assembly;
                    }
                }
                catch
                {
                    stackFrame = firstFrame;
                }

                if (CallerInfoEnabled)
                {
                    MethodBase mb = stackFrame.GetMethod();
                    le.AssemblyName = mb.Module.ScopeName;
                    le.MethodName = mb.Name;
                    if (null != mb.ReflectedType)
                    {
                        String methodClassName = mb.ReflectedType.Name;
                        // Names starting with "<>", as for lambda closure classes, are replaced by
                        // the part of the full name after its last dot and before any '+', e.g.
                        // "Ns.Foo+<>c__DisplayClass0_0" becomes Foo.
                        if (methodClassName.StartsWith("<>"))
                        {
                            methodClassName = mb.ReflectedType.FullName;
                            int index = methodClassName.LastIndexOf('.');
                            if (-1 != index)
                            {
                                methodClassName = methodClassName.Substring(index + 1).Split('+')[0];
                            }
                        }
                        // A generic arity suffix is dropped, e.g. List`1 becomes List.
                        le.ObjectName = methodClassName.Split('`')[0];
                    }
                    else
                    {
                        // With no declaring type, the method name stands in.
                        le.ObjectName = le.MethodName;
                    }
                }
                if (FileInfoEnabled)
                {
                    // File, line and column come from debug symbols; without them the name is null
                    // and both numbers are "0".
                    le.FileName = stackFrame.GetFileName();
                    le.LineNumber = stackFrame.GetFileLineNumber().ToString(NumberFormatInfo.InvariantInfo);
                    le.ColumnNumber = stackFrame.GetFileColumnNumber().ToString(NumberFormatInfo.InvariantInfo);
                }
            }

            Report(le);
        }

        public void Report(ILogEntry logEntry)
        {
            // The check is repeated because entries can arrive here directly, e.g. through Output,
            // without passing any earlier guard.
            if (!IsEnabled(logEntry.Level) || (null == _logUpdate))
            {
                return;
            }
            // With the worker running, entries are queued; Add failures, such as after completion,
            // are ignored. The lock keeps the worker from being stopped between the check and
            // the Add, so no entry is queued after its last drain.
            bool queued = false;
            lock (this._queue)
            {
                if (null != this._thread)
                {
                    queued = true;
                    try
                    {
                        this._queue.Add(logEntry);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            // With no worker running, handlers run synchronously on the reporting thread.
            if (!queued)
            {
                Dispatch(logEntry);
            }
        }

        /// <summary>Report an error by level and message.</summary>
        public void Report (LogLevel level, string message)
        {
            // Checking here first skips DateTime.Now and the call when the message would be
            // dropped; each convenience method below repeats this pattern.
            if (IsEnabled(level) && (null != _logUpdate))
            {
                this.Report(DateTime.Now, level, message, null, 2);
            }
        }

        /// <summary>Report an error by level, message and arguements.</summary>
        public void Report (LogLevel level, string message, params object[] parameters)
        {
            if (IsEnabled(level) && (null != _logUpdate))
            {
                this.Report(DateTime.Now, level, message, null, 2, parameters);
            }
        }

        /// <summary>Logs a trace message.</summary>
        public void Trace(string message)
        {
            if (IsEnabled(LogLevel.Trace) && (null != _logUpdate))
            {
                Report(DateTime.Now, LogLevel.Trace, message, null, 2);
            }
        }

        /// <summary>Logs a trace message.</summary>
        public void Trace(string message, params object[] parameters)
        {
            if (IsEnabled(LogLevel.Trace) && (null != _logUpdate))
            {
                Report(DateTime.Now, LogLevel.Trace, message, null, 2, parameters);
            }
        }

        /// <summary>Logs a debug message.</summary>
        public void Debug(string message)
        {
            if (IsEnabled(LogLevel.Debug) && (null != _logUpdate))
            {
                Report(DateTime.Now, LogLevel.Debug, message, null, 2);
            }
        }

        /// <summary>Logs a debug message.</summary>
        public void Debug(string message, params object[] parameters)
        {
            if (IsEnabled(LogLevel.Debug) && (null != _logUpdate))
            {
                Report(DateTime.Now, LogLevel.Debug, message, null, 2, parameters);
            }
        }

        /// <summary>Logs a performance log message.</summary>
        public void Performance(string message)
        {
            if (IsEnabled(LogLevel.Performance) && (null != _logUpdate))
            {
                Report(DateTime.Now, LogLevel.Performance, message, null, 2);
            }
        }

        /// <summary>Logs a performance log message.</summary>
        public void Performance(string message, params object[] parameters)
        {
            if (IsEnabled(LogLevel.Performance) && (null != _logUpdate))
            {
                Report(DateTime.Now, LogLevel.Performance, message, null, 2, parameters);
            }
        }

        /// <summary>Logs an informational message.</summary>
        public void Info(string message)
        {
            if (IsEnabled(LogLevel.Info) && (null != _logUpdate))
            {
                Report(DateTime.Now, LogLevel.Info, message, null, 2);
            }
        }

        /// <summary>Logs an informational message.</summary>
        public void Info(string message, params object[] parameters)
        {
            if (IsEnabled(LogLevel.Info) && (null != _logUpdate))
            {
                Report(DateTime.Now, LogLevel.Info, message, null, 2, parameters);
            }
        }

        /// <summary>Logs a warning message.</summary>
        public void Warning(string message)
        {
            if (IsEnabled(LogLevel.Warning) && (null != _logUpdate))
            {
                Report(DateTime.Now, LogLevel.Warning, message, null, 2);
            }
        }

        /// <summary>Logs a warning message.</summary>
        public void Warning(string message, params object[] parameters)
        {
            if (IsEnabled(LogLevel.Warning) && (null != _logUpdate))
            {
                Report(DateTime.Now, LogLevel.Warning, message, null, 2, parameters);
            }
        }

        /// <summary>Logs a warning message.</summary>
        public void Warning(Exception exception)
        {
            if (IsEnabled(LogLevel.Warning) && (null != _logUpdate))
            {
                // The exception's own Message becomes the entry text, so the exception must not be
                // null.
                Report(DateTime.Now, LogLevel.Warning, exception.Message, exception, 2);
            }
        }

        /// <summary>Logs a warning message.</summary>
        public void Warning(Exception exception, string message, params object[] parameters)
        {
            if (IsEnabled(LogLevel.Warning) && (null != _logUpdate))
            {
                Report(DateTime.Now, LogLevel.Warning, message, exception, 2, parameters);
            }
        }

        /// <summary>Logs an error message.</summary>
        public void Error(string message)
        {
            if (IsEnabled(LogLevel.Error) && (null != _logUpdate))
            {
                Report(DateTime.Now, LogLevel.Error, message, null, 2);
            }
        }

        /// <summary>Logs an error message.</summary>
        public void Error(string message, params object[] parameters)
        {
            if (IsEnabled(LogLevel.Error) && (null != _logUpdate))
            {
                Report(DateTime.Now, LogLevel.Error, message, null, 2, parameters);
            }
        }

        /// <summary>Logs an error message.</summary>
        public void Error(Exception exception)
        {
            if (IsEnabled(LogLevel.Error) && (null != _logUpdate))
            {
                Report(DateTime.Now, LogLevel.Error, exception.Message, exception, 2);
            }
        }

        /// <summary>Logs an error message.</summary>
        public void Error(Exception exception, string message, params object[] parameters)
        {
            if (IsEnabled(LogLevel.Error) && (null != _logUpdate))
            {
                // The message is formatted from the parameters while the exception is kept on the
                // entry.
                Report(DateTime.Now, LogLevel.Error, message, exception, 2, parameters);
            }
        }

        /// <summary>Logs a critical error message.</summary>
        public void Critical(string message)
        {
            if (IsEnabled(LogLevel.Critical) && (null != _logUpdate))
            {
                Report(DateTime.Now, LogLevel.Critical, message, null, 2);
            }
        }

        /// <summary>Logs a critical error message.</summary>
        public void Critical(string message, params object[] parameters)
        {
            if (IsEnabled(LogLevel.Critical) && (null != _logUpdate))
            {
                Report(DateTime.Now, LogLevel.Critical, message, null, 2, parameters);
            }
        }

        /// <summary>Logs a critical error message.</summary>
        public void Critical(Exception exception)
        {
            if (IsEnabled(LogLevel.Critical) && (null != _logUpdate))
            {
                Report(DateTime.Now, LogLevel.Critical, exception.Message, exception, 2);
            }
        }

        /// <summary>Logs a critical error message.</summary>
        public void Critical(Exception exception, string message, params object[] parameters)
        {
            if (IsEnabled(LogLevel.Critical) && (null != _logUpdate))
            {
                Report(DateTime.Now, LogLevel.Critical, message, exception, 2, parameters);
            }
        }
    }
}
