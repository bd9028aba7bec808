#region Using Directives

using System.Collections.Concurrent;
using System.Threading;
using System.Timers;

#endregion Using Directives

namespace Jalvaro
{
/// <summary>
/// Hands out one shared timer per name and disposes it when its last user leaves.
/// </summary>
public static class TimerManager
{
	private static ConcurrentDictionary<string, NamedTimer> _timers;

	static TimerManager()
	{
		_timers = new ConcurrentDictionary<string, NamedTimer>();
	}

	public static NamedTimer Create(string name, double interval, ElapsedEventHandler handler)
	{
		NamedTimer namedTimer = new NamedTimer(name, interval, handler);
		// Destroy's lock is taken here too, so the last Destroy of a name cannot remove and
		// dispose the timer that this call joins. The loser's handler moves to the winner, and
		// the loser is disposed unstarted.
		lock (_timers)
		{
			NamedTimer sharedTimer = _timers.GetOrAdd(name, namedTimer);
			if (namedTimer != sharedTimer)
			{
				sharedTimer.Elapsed += handler;
				namedTimer.Dispose();
			}
			else
			{
				sharedTimer.Start();
			}
			Interlocked.Increment(ref sharedTimer.UseCount);
			return sharedTimer;
		}
	}

	public static void Destroy(NamedTimer timer, ElapsedEventHandler handler)
	{
		bool lockTaken = false;
		try
		{
			// The lock keeps decrement-and-remove atomic against Create and other Destroy calls.
			Monitor.Enter(_timers, ref lockTaken);
			if (_timers.TryGetValue(timer.Name, out timer))
			{
				timer.Elapsed -= handler;
				if (Interlocked.Decrement(ref timer.UseCount) == 0 && _timers.TryRemove(timer.Name, out timer))
				{
					timer.Dispose();
				}
			}
		}
		finally
		{
			if (lockTaken)
			{
				Monitor.Exit(_timers);
			}
		}
	}
}
}
