/*
 * Holds reconnect options; a new instance has reconnecting on, interval 5000, and both attempt
 * counters zero.
 */
namespace Jalvaro.Network
{
	/// <summary>
	/// Description of AutoReconnectSettings.
	/// </summary>
	public class AutoReconnectSettings
	{
		public bool AutoReconnect;
		public int Interval;
		public short MaxAttempts;
		public short Attempts;
		
		public AutoReconnectSettings()
		{
			this.AutoReconnect = true;
			this.Interval = 5000;
		}		
	}
}
