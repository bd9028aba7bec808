/*
 * Wraps one System.Timers.Timer under a name, set to fire repeatedly every Interval milliseconds.
 * Handlers added or removed through Elapsed go straight onto that inner timer, so several callers
 * can share one instance.
 */
#region Using Directives

using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Timers;

#endregion Using Directives

namespace Jalvaro
{

public class NamedTimer : IDisposable
{
#region Declarations
	/// <summary>
	/// Counts the callers sharing this timer. TimerManager increments it in Create and decrements
	/// it in Destroy, and disposes the timer when it reaches zero.
	/// </summary>
	internal int UseCount;
	private System.Timers.Timer _timer;
	private string _name;
#endregion Declarations

#region Public Methods
	public string Name
	{
		get
		{
			return _name;
		}
		private set
		{
			_name = value;
		}
	}

/////////////////////////////////////////////////////////////////////////
	public event ElapsedEventHandler Elapsed
	{
		add
		{
			_timer.Elapsed += value;
		}
		remove
		{
			_timer.Elapsed -= value;
		}
	}

/////////////////////////////////////////////////////////////////////////
	public double Interval
	{
		get
		{
			return _timer.Interval;
		}
		set
		{
			_timer.Interval = value;
		}
	}

/////////////////////////////////////////////////////////////////////////
	public NamedTimer(string name, double interval, ElapsedEventHandler handler)
	{
		_timer = new System.Timers.Timer();
		Name = name;
		_timer.Interval = interval;
		_timer.AutoReset = true;
		_timer.Elapsed += handler;
	}

/////////////////////////////////////////////////////////////////////////
	public void Start()
	{
		_timer.Start();
	}
	/////////////////////////////////////////////////////////////////////////
	public void Dispose()
	{
		// Clearing the field before stopping makes a second Dispose do nothing. Start, Interval
		// and Elapsed use _timer without a check, so they must not be called after Dispose.
		if (_timer != null)
		{
			System.Timers.Timer timer = _timer;
			_timer = null;
			timer.Stop();
			timer.Dispose();
		}
	}
#endregion Public Methods
}
}
