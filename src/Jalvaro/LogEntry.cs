using System;
using System.Runtime.Serialization;
using System.Text;

namespace Jalvaro {
  /// <summary>
  /// Holds the information for a log entry.
  /// </summary>
  [DataContract]
  public class LogEntry : ILogEntry {
    /// <summary>
    /// Serialized in place of Exception, which carries no DataMember and so is lost when the entry
    /// is sent or stored.
    /// </summary>
    [DataMember(IsRequired = false)]
    private string exceptionMessage;

    /// <summary>
    /// Constructor
    /// </summary>
    public LogEntry() {
      // Starts empty rather than null so ExceptionMessage is never null on a locally built entry.
      exceptionMessage = string.Empty;
    }

    /// <summary>
    /// Time stamp of the log entry.
    /// </summary>
    [DataMember]
    public DateTime TimeStamp { get; internal set; }

    /// <summary>
    /// Loglevel of the log entry.
    /// </summary>
    [DataMember]
    public LogLevel Level { get; internal set; }

    /// <summary>
    /// The message of the log entry.
    /// </summary>
    [DataMember]
    public string Message { get; internal set; }

    /// <summary>
    /// The exception, if applicable.
    /// </summary>
    public Exception Exception { get; internal set; }

    /// <summary>
    /// The exception message, if an exception was specified.
    /// </summary>
    public string ExceptionMessage { get { return exceptionMessage; } }

    /// <summary>
    /// Initializes the exception message.
    /// </summary>
    public void InitExceptionMessage() {
      // Copies the message only once; call it before serialization so the text survives after
      // Exception is dropped.
      if(string.IsNullOrEmpty(exceptionMessage) && Exception != null) {
        exceptionMessage = Exception.Message;
      }
    }

    /// <summary>
    /// The thread id of the calling thread.
    /// </summary>
    [DataMember]
    public string ThreadId { get; internal set; }

    /// <summary>
    /// The caling assembly name.
    /// </summary>
    [DataMember]
    public string AssemblyName { get; internal set; }

    /// <summary>
    /// The caling function and/or class name.
    /// </summary>
    [DataMember]
    public string ObjectName { get; internal set; }

    /// <summary>
    /// The name of the function that called.
    /// </summary>
    [DataMember]
    public string MethodName { get; internal set; }

    /// <summary>
    /// The location in the filesystem that the calling function or code is in.
    /// </summary>
    [DataMember]
    public string FileName { get; internal set; }

    /// <summary>
    /// The lien number that the call was made from.
    /// </summary>
    [DataMember]
    public string LineNumber { get; internal set; }

    /// <summary>
    /// The column number that the call was made from.
    /// </summary>
    [DataMember]
    public string ColumnNumber { get; internal set; }

    /// <summary>
    /// Takes the message of the log entry and appends the exception message to the end of it.
    /// </summary>
    public string AddExceptionToMessage() {
      StringBuilder builder = new StringBuilder();

      builder.Append(Message);
      // Adds nothing when Exception is null, so the result is then just Message.
      AddException(builder);

      return builder.ToString();
    }

    /// <summary>
    /// Adds the exception message to the passed in string builder.
    /// </summary>
    public void AddException(StringBuilder builder) {
      if(Exception == null) {
        return;
      }

      // The exception text always starts on a new line below the message.
      builder.AppendLine();
      BuildException(builder);
    }

    /// <summary>
    /// Gets a string representation of the exception message, including any inner exceptions.
    /// </summary>
    public string ExceptionToString() {
      // Returns an empty string rather than null when there is no exception.
      if(Exception == null) {
        return "";
      }

      StringBuilder builder = new StringBuilder();
      BuildException(builder);

      return builder.ToString();
    }

    /// <summary>
    /// Requires Exception to be non-null; the callers check this first.
    /// </summary>
    private void BuildException(StringBuilder builder) {
      builder.Append("Exception(s):");
      // The type name follows the "Exception(s):" label directly on the same line.
      builder.Append(Exception.GetType().FullName);

      if(!String.IsNullOrEmpty(Exception.Message)) {
        builder.AppendLine();
        builder.Append(Exception.Message);
      }

      // Walks the whole InnerException chain, each indented by three spaces, outermost first.
      for(Exception exception = Exception.InnerException;exception != null;exception = exception.InnerException) {
        builder.AppendLine();
        builder.Append("   ");
        builder.Append(exception.GetType().FullName);

        if(!String.IsNullOrEmpty(exception.Message)) {
          builder.AppendLine();
          builder.Append(exception.Message);
        }
      }

      // Only the outer exception's stack trace is written; inner exceptions contribute type and
      // message only.
      if(!String.IsNullOrEmpty(Exception.StackTrace)) {
        builder.AppendLine();
        builder.Append("Stack Trace:");
        builder.AppendLine();
        builder.Append(Exception.StackTrace);
      }
    }
  }
}
