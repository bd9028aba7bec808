using System;
using System.Timers;

namespace Jalvaro
{
	/// <summary>
	/// Represents a system timer.
	/// </summary>
	public class SystemTimerType : ITimer, IDisposable
	{
		System.Timers.Timer	_timer;
		EventHandler		_elapsed;

		/// <summary>
		/// Occurs when the timer has elapsed.
		/// </summary>
		public event EventHandler Elapsed
		{
			add
			{
				EventHandler prev;
				EventHandler next;
				do
				{
					prev=_elapsed;
					next=(EventHandler)Delegate.Combine(prev, value);
				}
				while(System.Threading.Interlocked.CompareExchange(ref _elapsed, next, prev)!=prev);
			}
			remove
			{
				EventHandler prev;
				EventHandler next;
				do
				{
					prev=_elapsed;
					next=(EventHandler)Delegate.Remove(prev, value);
				}
				while(System.Threading.Interlocked.CompareExchange(ref _elapsed, next, prev)!=prev);
			}
		}

		/// <summary>
		/// Gets or sets the timer's interval in milliseconds.
		/// </summary>	
		/// <value>
		/// The interval value.
		/// </value>
		public double Interval
		{
			get
			{
				return _timer.Interval;
			}
			set
			{
				// Must be greater than zero and no more than Int32.MaxValue, or the timer throws
				// ArgumentException.
				_timer.Interval=value;
			}
		}

		/// <summary>
		/// Starts this timer.
		/// </summary>
		public void Start()
		{
			// Each call adds one subscription and Stop removes one, so calls should alternate.
			_timer.Elapsed+=OnTimerElapsed;
			_timer.Start();
		}

		/// <summary>
		/// Handles the <see cref="E:TimerElapsed" /> event.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">The <see cref="ElapsedEventArgs"/> instance containing the event data.</param>
		void OnTimerElapsed(object sender, ElapsedEventArgs e)
		{
			// Copied first so that a handler removed on another thread cannot leave a null between
			// the check and the call. Runs on a thread-pool thread, and sender is the inner timer.
			EventHandler d=_elapsed;
			if(null!=d)
			{
				d(sender, e);
			}
		}

		/// <summary>
		/// Stops this timer.
		/// </summary>
		public void Stop()
		{
			_timer.Elapsed-=OnTimerElapsed;
			_timer.Stop();
		}

		/// <summary>
		/// Releases the resources acquired.
		/// </summary>
		public void Dispose()
		{
			// Unsubscribes before the timer is released.
			Stop();
			_timer.Dispose();
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="SystemTimerType"/> class.
		/// </summary>
		public SystemTimerType() : base()
		{
			// The interval starts at the timer's default of 100 ms.
			_timer=new Timer();
		}
	}
}
