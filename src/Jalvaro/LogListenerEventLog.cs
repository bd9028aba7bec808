/*
 * Forwards log entries to the Windows event log under the process name. Its threshold lives in a
 * configuration item that it creates on first use. The constructor reads or seeds that item and
 * subscribes to its container's updates, so later changes to the item adjust Level while running.
 */
using System;
using System.Diagnostics;

namespace Jalvaro
{
	public class LogListenerEventLog : ILogListener
	{
		#region PrivateFields

		private Item levelConfigItem;

		static public readonly LogListenerEventLog Instance = new LogListenerEventLog();

		#endregion // PrivateFields

		#region PublicProperties

		public LogLevel Level
		{
			get;
			set;
		}

		#endregion // PublicProperties

		#region PublicMethods
		public LogListenerEventLog()
		{
			// Builds the configuration path as nested containers; only the middle one is created
			// with Add and Modify permissions.
			ItemContainer config = Configuration.Instance.AddContainer(c.SDq3052());
			config = config.AddContainer(c.SDq3414(), Permissions.Add | Permissions.Modify);
			config = config.AddContainer(c.SlVH3786());
			String item = c.SDq3838();
			levelConfigItem = config.GetItem(item);
			if (null == levelConfigItem)
			{
				// With no stored value, interactive runs default to Never, which turns this
				// listener off, and non-interactive runs default to Critical. The default is then
				// stored.
				Level = Environment.UserInteractive ? LogLevel.Never : LogLevel.Critical;
				levelConfigItem = config.Set(item, Level);
			}
			else
			{ Level = levelConfigItem.Value; }

			config.Events.Subscribe(this, ItemEvent.Updated, OnConfigUpdated);
		}

		bool OnConfigUpdated(Object publisher, String id, ItemEvent itemEvent, Item item)
		{
			// Updates to other items in the container are ignored, and the handler returns true in
			// every case.
			if (item == levelConfigItem)
			{
				var value = item.Value;
				// A value ordered below Trace, other than Never, is not applied: Trace is written
				// back to the item instead and Level keeps its current value.
				if ((((LogLevel)value) < LogLevel.Trace) && (((LogLevel)value) != LogLevel.Never))
				{ item.Value = LogLevel.Trace; }
				else
				{ Level = (LogLevel)value; }
			}
			return true;
		}

		public void Output(ILog log, ILogEntry logEntry)
		{
			// Level is read once, so both checks see the same value even if a config update lands
			// in between.
			LogLevel level = Level;
			if ((logEntry.Level >= level) && (level != LogLevel.Never))
			{
				EventLogEntryType type;
				// Error and Critical map to the event log's Error type, Warning maps to Warning,
				// and every other level maps to Information.
				switch (logEntry.Level)
				{
					case LogLevel.Error:
					case LogLevel.Critical:
						type = EventLogEntryType.Error;
						break;
					case LogLevel.Warning:
						type = EventLogEntryType.Warning;
						break;
					default:
						type = EventLogEntryType.Information;
						break;
				}
				var message = logEntry.AddExceptionToMessage();

				EventLog.WriteEntry(Jalvaro.Process.Name, message, type);
			}
		}

		#endregion // PublicMethods
	}
}
