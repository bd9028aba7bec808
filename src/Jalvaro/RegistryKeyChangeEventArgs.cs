using System;
using System.Management;

namespace Jalvaro
{	
	/// <summary>
	/// Registry key change event arguments.
	/// </summary>
	public class RegistryKeyChangeEventArgs : EventArgs
	{
		string		_hive;
		string		_keyPath;
		string		_valueName;
		uint[]		_SECURITY_DESCRIPTOR;
		DateTime	_TIME_CREATED;

		/// <summary>
		/// Gets the hive key identifier.
		/// </summary>
		public string Hive{get{return _hive;} set{_hive=value;}}

		/// <summary>
		/// Gets the changed key path.
		/// </summary>
		public string KeyPath{get{return _keyPath;} set{_keyPath=value;}}

		/// <summary>
		/// Gets the changed value name (when applicable).
		/// </summary>
		public string ValueName{get{return _valueName;} set{_valueName=value;}}

		/// <summary>
		/// Gets the security descriptor.
		/// </summary>
		public uint[] SECURITY_DESCRIPTOR{get{return _SECURITY_DESCRIPTOR;} set{_SECURITY_DESCRIPTOR=value;}}

		/// <summary>
		/// Gets the timestamp of the change notification.
		/// </summary>
		public DateTime TIME_CREATED{get{return _TIME_CREATED;} set{_TIME_CREATED=value;}}

		/// <summary>
		/// Initializes a new instance of the <see cref="RegistryKeyChangeEventArgs"/> class.
		/// </summary>
		/// <param name="arrivedEvent">The arrived event.</param>
		public RegistryKeyChangeEventArgs(ManagementBaseObject arrivedEvent) : base()
		{
			Hive				= arrivedEvent.Properties["Hive"].Value as string;
			KeyPath				= arrivedEvent.Properties["KeyPath"].Value as string;
			// Some registry event classes carry no ValueName property, so a failed lookup leaves
			// ValueName null instead of failing the whole event.
			try
			{
				ValueName		= arrivedEvent.Properties["ValueName"].Value as string;
			}
			catch{}
			// TIME_CREATED counts 100-nanosecond ticks from 1601-01-01 UTC. Ticks are read from
			// year 1 and 1600 years are added, so 0 becomes 1601-01-01 and 864000000000 becomes
			// 1601-01-02.
			TIME_CREATED		= new DateTime((long)(ulong)arrivedEvent.Properties["TIME_CREATED"].Value,DateTimeKind.Utc).AddYears(1600);
		}
	}
}
