/*
 * Appends log entries to a daily text file. It attaches to the given log's LogUpdate event in the
 * constructor and detaches in Dispose. Level and an optional target folder come from items in a
 * sub-container of the given config, and the folder replaces the directory part of the passed file
 * path. The first entry, and each change of day of month, close the current stream and open a file
 * whose name carries today's date. Every line is flushed as it is written.
 */
using System;
using System.IO;

namespace Jalvaro
{
	public class LogListenerFile : ILogListener, IDisposable
	{
		#region PrivateVars

		private ILog log;
		private String file;
		/// <summary>
		/// -1 forces the first entry that passes the filter to open the file.
		/// </summary>
		private int logFileNextDay = -1;
		private FileStream logFileStream = null;
		private String processId = String.Empty;
		private ItemContainer config;
		private Item levelConfigItem;

		#endregion // PrivateVars

		#region PublicProperties

		public String File 
		{ get { return file; } }

		public LogLevel Level
		{
			get;
			set;
		}

		#endregion // PublicProperties

		#region PublicMethods
		public LogListenerFile(ILog log, ItemContainer config, String file)
		{
			this.config = config.AddContainer(c.SDq3404());
			String sLevelPath = c.SDq3838();
			String sFilePath = c.SHSf4582();
			levelConfigItem = this.config.GetItem(sLevelPath);
			// Level defaults to Trace when no value is stored, and that default is written back.
			if (null == levelConfigItem)
			{
				Level = LogLevel.Trace;
				levelConfigItem = this.config.Set(sLevelPath, Level);
			}
			else
			{ Level = levelConfigItem.Value; }

			var fileItem = this.config.GetItem(sFilePath);
			if (null == fileItem)
			{
				fileItem = this.config.Set(sFilePath, c.SDq3000());
			}
			String configFile = fileItem.Value;
			// With a configured folder, a missing trailing separator is added, and a relative
			// folder is made absolute under the working folder and stored back into the item. Only
			// the file name of the passed path is kept.
			if (false == String.IsNullOrEmpty(configFile))
			{
				if (false == configFile.EndsWith(Environment.SlashChar))
				{ configFile += Environment.SlashChar; }
				if (false == Path.IsPathRooted(configFile))
				{ fileItem.Value = Process.WorkingFolder + configFile; }
				file = Path.Combine((String)fileItem.Value, Path.GetFileName(file));
			}

			this.config.Events.Subscribe(this, ItemEvent.Updated, OnConfigUpdated);

			this.log = log;
			// The file parameter, possibly redirected above, reaches the field only here.
			this.file = file;
			processId = System.Diagnostics.Process.GetCurrentProcess().Id.ToString();
			// From here on, every entry the log publishes reaches Output.
			this.log.LogUpdate += this.Output;
		}

		bool OnConfigUpdated(Object publisher, String id, ItemEvent itemEvent, Item item)
		{
			// Unlike the event log listener, any value is applied as it is.
			if (item == levelConfigItem)
			{ Level = (LogLevel)item.Value; }
			return true;
		}

		public void Output(ILog log, ILogEntry logEntry)
		{
			LogLevel level = Level;
			if ((logEntry.Level >= level) && (level != LogLevel.Never))
			{
				#region DateTimeNowBlock
				DateTime now = logEntry.TimeStamp;
				// Only the day of month is compared with the day the current file was opened.
				if (logFileNextDay != now.Day)
				{
					if (logFileStream != null)
					{
						logFileStream.Close();
						logFileStream.Dispose();
					}
					// The date in the name comes from DateTime.Today, not from the entry's
					// timestamp.
					var f = Path.Combine(Path.GetDirectoryName(file), Path.GetFileNameWithoutExtension(file) + c.SDq3986() + DateTime.Today.ToString(c.SDq3000()) + Path.GetExtension(file));
					// CreateDirectory does nothing if the folder already exists.
					Directory.CreateDirectory(Path.GetDirectoryName(f));
					// Append keeps earlier entries from the same day. The share flags let other
					// readers, writers and deleters keep access while the stream is open.
					logFileStream = new FileStream(f, FileMode.Append, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete);
					// Marked only once the file is open, so the next entry tries again after a failure.
					logFileNextDay = now.Day;
				}
				#endregion // DateTimeNowBlock

				#region MessageBuilderBlock
				// Line layout: timestamp, level name, process id and thread id through their
				// format strings, an optional object.method, the message, any exception, then a
				// line break.
				var logMessage = new System.Text.StringBuilder(now.ToString(c.SDq4406()));
				logMessage.Append('|');
				logMessage.Append(logEntry.Level.ToString());
				logMessage.Append(String.Format(c.SDq3000(), processId));
				logMessage.Append(String.Format(c.SDq4110(), logEntry.ThreadId));
				if (log.CallerInfoEnabled)
				{
					logMessage.Append('|');
					logMessage.Append(logEntry.ObjectName);
					logMessage.Append('.');
					logMessage.Append(logEntry.MethodName);
				}
				logMessage.Append('|');
				logMessage.Append(logEntry.Message);
				logEntry.AddException(logMessage);
				logMessage.AppendLine();

				#endregion MessageBuilderBlock

				#region OutputWriterBlock
				// Each entry is encoded with Encoding.Default and flushed, so its line has reached
				// the file system when Output returns.
				var logLine = System.Text.Encoding.Default.GetBytes(logMessage.ToString());
				logFileStream.Write(logLine, 0, logLine.Length);
				logFileStream.Flush();
				#endregion OutputWriterBlock
			}
		}

		/// <summary>
		/// The stream and log fields are nulled, so a repeated call skips closing and detaching
		/// them again.
		/// </summary>
		public void Dispose()
		{
			this.config.Events.Unsubscribe(this, ItemEvent.Updated, OnConfigUpdated);

			if (null != logFileStream)
			{
				logFileStream.Close();
				logFileStream.Dispose();
				logFileStream = null;
			}
			if (null != log)
			{
				log.LogUpdate -= this.Output;
				log = null;
			}
		}
		#endregion // PublicMethods
	}
}
