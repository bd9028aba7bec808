/*
 * Writes log entries to the console as one coloured line each, through a single shared instance.
 * Before the first entry, and whenever an entry's day of month differs from the last one, it
 * writes a header line with the machine, user, process name and process id. An entry passes only
 * if its level reaches the calling log's level and this listener's Level is not Never.
 */
using System;

namespace Jalvaro
{
	public class LogListenerConsole : ILogListener
	{
		#region PrivateFields

		static public readonly LogListenerConsole Instance = new LogListenerConsole();
		/// <summary>
		/// -1 matches no day, so the first entry always writes the header. Only the day of month is
		/// compared, so entries a whole month apart on the same day number get no new header.
		/// </summary>
		private int headerDay = -1;
		#endregion // PrivateFields

		#region PublicProperties

		#endregion // PublicProperties

		#region PublicMethods

		private string processId = String.Empty;

		private LogListenerConsole() 
		{
			Level = LogLevel.Trace;
			// The process id is read once and formatted culture-independently.
			processId = System.Diagnostics.Process.GetCurrentProcess().Id.ToString(System.Globalization.NumberFormatInfo.InvariantInfo);
		}

		public void Output(ILog log, ILogEntry logEntry)
		{
			// The threshold is the log's Level; this listener's own Level is checked only for
			// Never.
			if ((logEntry.Level >= log.Level) && (Level != LogLevel.Never))
			{
				#region DateTimeNowBlock
				DateTime now = logEntry.TimeStamp;
				if (headerDay != now.Day)
				{
					headerDay = now.Day;
					Console.WriteLine(String.Format(c.SDq4946(), now.ToString(c.SHSf5072()), System.Environment.MachineName, System.Environment.UserName, Process.Name, processId));
				}
				#endregion // DateTimeNowBlock

				#region MessageBuilderBlock
				// Line layout: timestamp and thread id, then the process name when a console is
				// attached and the object name when caller info is enabled. A separator and the
				// message follow, then any exception the entry adds.
				var logMessage = new System.Text.StringBuilder(now.ToString(c.SyXx2050()));
				logMessage.Append(' ');
				logMessage.Append(logEntry.ThreadId);
				if (Process.ConsoleAttached)
				{ 
					logMessage.Append(' '); 
					logMessage.Append(Process.Name); 
				}
				if (log.CallerInfoEnabled)
				{
					logMessage.Append(' ');
					logMessage.Append(logEntry.ObjectName);
				}
				logMessage.Append(c.SDq3224());
				logMessage.Append(logEntry.Message);
				logEntry.AddException(logMessage);
				#endregion MessageBuilderBlock

				#region OutputWriterBlock
				// Locking Console.Out keeps the colour change, the line and the colour restore
				// together for writers that lock the same object. Levels with no case keep the
				// current colour.
				lock (Console.Out)
				{
					ConsoleColor color = Console.ForegroundColor;
					switch (logEntry.Level)
					{
						case LogLevel.Trace: Console.ForegroundColor = ConsoleColor.DarkGray; break;
						case LogLevel.Warning: Console.ForegroundColor = ConsoleColor.Yellow; break;
						case LogLevel.Critical: Console.ForegroundColor = ConsoleColor.DarkRed; break;
						case LogLevel.Error: Console.ForegroundColor = ConsoleColor.Red; break;
						case LogLevel.Debug: Console.ForegroundColor = ConsoleColor.Green; break;
						case LogLevel.Verbose: Console.ForegroundColor = ConsoleColor.Gray; break;
						case LogLevel.Always: Console.ForegroundColor = ConsoleColor.White; break;
					}
					Console.WriteLine(logMessage);
					// Restores the colour saved before the switch, so later console output is
					// unaffected.
					Console.ForegroundColor = color;
				}
				#endregion OutputWriterBlock
			}
		}
		public LogLevel Level
		{ get; 
		  set; 
		}

		#endregion // PublicMethods
	}
}
