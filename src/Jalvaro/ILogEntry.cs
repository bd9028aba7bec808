/*
 * A single log record as a listener receives it: time, level, message and exception, plus the
 * thread, assembly, object, method and source position given as strings, and helpers that render
 * the exception text.
 */
using System;
using System.Text;

namespace Jalvaro
{
    public interface ILogEntry
    {
        DateTime TimeStamp { get; }

        LogLevel Level { get; }

        string Message { get; }

        Exception Exception { get; }

        string ExceptionMessage { get; }

        string ThreadId { get; }

        string AssemblyName { get; }

        string ObjectName { get; }

        string MethodName { get; }

        string FileName { get; }

        string LineNumber { get; }

        string ColumnNumber { get; }

        string AddExceptionToMessage();
        void AddException(StringBuilder builder);
        string ExceptionToString();
    }
}
