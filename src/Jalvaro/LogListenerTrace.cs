using System;

namespace Jalvaro
{
	/// <summary>
	/// A log listener implementation for trace output.
	/// </summary>
	public class LogListenerTrace : ILogListener
	{
		/// <summary>
		/// Gets the <see cref="LogListenerTrace"/> singleton instance.
		/// </summary>		
		public static readonly LogListenerTrace Instance = new LogListenerTrace();

		LogLevel		_level;
		/// <summary>
		/// Gets and sets the minimum log level.
		/// </summary>
		/// <value>
		/// The minimum log level.
		/// </value>
		public LogLevel Level	
		{	
			get{return _level;} 
			set{_level=value;} 
		}

		/// <summary>
		/// Private so that Instance is the only listener; it starts at Debug.
		/// </summary>
		LogListenerTrace() : base()
		{
			Level				= LogLevel.Debug;
		}

		/// <summary>
		/// Outputs the specified log entry.
		/// </summary>
		/// <param name="log">The log.</param>
		/// <param name="logEntry">The log entry.</param>
		public void Output(ILog log, ILogEntry logEntry)
		{
			// An entry passes only when file info is on, its level is at least Level, and Level is
			// not Off. Setting Off silences every entry.
			if(	log.FileInfoEnabled
				&&
				logEntry.Level>=Level
				&&
				LogLevel.Off!=Level
			)
			{
				DateTime timestamp			= logEntry.TimeStamp;
				System.Text.StringBuilder s	= new System.Text.StringBuilder(timestamp.ToString("yyyy/MM/dd")); 
				s.Append(' ');
				s.Append(logEntry.ThreadId);
				s.Append(' ');
				s.Append(logEntry.Level);
				// The object name is added only when caller info is enabled.
				if(log.CallerInfoEnabled)
				{
					s.Append(' ');
					s.Append(logEntry.ObjectName);
				}
				s.Append(' ');
				s.Append(logEntry.Message);
				System.Diagnostics.Trace.WriteLine(s.ToString());
			}
		}

	}
}
