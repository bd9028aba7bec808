namespace Jalvaro.UI.Models
{
    /// <summary>
    /// One row of the log list: a log entry, shown and copied as one line.
    /// </summary>
    public class LogModel
    {
        public ILogEntry Entry { get; private set; }

        public LogModel(ILogEntry entry)
        {
            Entry = entry;
        }

        public override string ToString()
        {
            return string.Format("{0:yyyy/MM/dd HH:mm:ss.fff} {1} {2}", Entry.TimeStamp, Entry.Level, Entry.AddExceptionToMessage());
        }
    }
}
