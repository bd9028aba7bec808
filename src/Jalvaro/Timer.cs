/*
 * Shares one running timer per name among many users. Create builds a candidate, keeps whichever
 * timer the name already maps to, attaches the caller's handler and counts a reference; Destroy
 * detaches the handler and, on the last reference, removes and disposes the timer. Both run under
 * the same lock.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Timers;

namespace Jalvaro
{
    public interface ITimer : IDisposable
    {
        event EventHandler Elapsed;

        double Interval { set; get; }

        void Start();
        void Stop();
    }

    public class NamedTimer<T> where T : ITimer
    {
        /// <summary>
        /// Reference count, changed only inside the TimerManagerBase lock.
        /// </summary>
        internal int References;
        private ITimer m_Timer;

        public string Name { get; private set; }

        public event EventHandler Elapsed
        {
            add { m_Timer.Elapsed += value; }
            remove { m_Timer.Elapsed -= value; }
        }

        public double Interval
        {
            set { m_Timer.Interval = value; }
            get { return m_Timer.Interval; }
        }

        public NamedTimer(string name, double interval, EventHandler handler)
        {
            Name = name;
            // T needs a public parameterless constructor; the where clause does not demand new(),
            // so a type without one fails here at run time.
            m_Timer = Activator.CreateInstance<T>();
            m_Timer.Interval = interval;
            m_Timer.Elapsed += handler;
        }

        public void Start()
        {
            m_Timer.Start();
        }

        public void Dispose()
        {
            if (m_Timer != null)
            {
                ITimer timer = m_Timer;
                // The field is cleared first, so a second Dispose does nothing; afterwards
                // Elapsed, Interval and Start throw NullReferenceException.
                m_Timer = null;

                timer.Stop();
                timer.Dispose();
            }
        }
    }

    public class TimerManagerBase<T> where T : ITimer
    {
        /// <summary>
        /// Static per closed type T, so each timer type has its own set of names.
        /// </summary>
        static private ConcurrentDictionary<string, NamedTimer<T>> m_Timers = new ConcurrentDictionary<string, NamedTimer<T>>();

        public static NamedTimer<T> Create(string name, double interval, EventHandler handler)
        {
            NamedTimer<T> timer = new NamedTimer<T>(name, interval, handler);

            // Destroy's lock is taken here too, so the last Destroy of a name cannot remove and
            // dispose the timer that this call joins.
            lock (m_Timers)
            {
                NamedTimer<T> sharedTimer = m_Timers.GetOrAdd(name, timer);

                if (timer != sharedTimer)
                {
                    sharedTimer.Elapsed += handler;
                    // The losing candidate was never started, so disposing it drops the handler
                    // attached to it without a tick.
                    timer.Dispose();
                }
                else
                {
                    sharedTimer.Start();
                }

                Interlocked.Increment(ref sharedTimer.References);

                return sharedTimer;
            }
        }

        public static void Destroy(NamedTimer<T> timer, EventHandler handler)
        {
            lock (m_Timers)
            {
                // The lookup is by name and overwrites the parameter, so the shared instance is
                // used; an unknown name does nothing.
                if (m_Timers.TryGetValue(timer.Name, out timer))
                {
                    timer.Elapsed -= handler;

                    if (Interlocked.Decrement(ref timer.References) == 0)
                    {
                        if (m_Timers.TryRemove(timer.Name, out timer))
                        {
                            timer.Dispose();
                        }
                    }
                }
            }
        }
    }
}
