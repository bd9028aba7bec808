using System;
using System.Runtime.Remoting.Lifetime;
using System.Threading;

namespace Jalvaro
{
    /// <summary>
    /// Container for AppDomain instance and it's interface remote instance.
    /// </summary>
    /// <typeparam name="T">The type of remote instance.</typeparam>
    public sealed class AppDomainInstance<T> : MarshalByRefObject, IDisposable, ISponsor, IAppDomain where T : MarshalByRefObject
    {
        /// <summary>
        /// AppDomain the type is running within.
        /// </summary>
        private AppDomain appDomain;
        
        /// <summary>
        /// Which AppDomain event.
        /// </summary>
        private AppDomainDelegate onLoadedCallback;

        /// <summary>
        /// Which AppDomain event.
        /// </summary>
        private AppDomainDelegate onClosedCallback;

        /// <summary>
        /// Handles the lifetime so the AppDomain stays alive.
        /// </summary>
        private ILease lifetime;

        /// <summary>
        /// The instance.
        /// </summary>
        private T instance;

        /// <summary>
        /// Which AppDomain event.
        /// </summary>
        public event AppDomainDelegate Loaded
        {
            // A compare-and-swap retry loop lets handlers be added and removed from several
            // threads without a lock.
            add
            {
                AppDomainDelegate oldValue, newValue;
                do
                {
                    oldValue = this.onLoadedCallback;
                    newValue = (AppDomainDelegate)System.Delegate.Combine(oldValue, value);
                } while (oldValue != System.Threading.Interlocked.CompareExchange(ref this.onLoadedCallback, newValue, oldValue));
            }

            remove
            {
                AppDomainDelegate oldValue, newValue;
                do
                {
                    oldValue = this.onLoadedCallback;
                    newValue = (AppDomainDelegate)System.Delegate.Remove(oldValue, value);
                } while (oldValue != System.Threading.Interlocked.CompareExchange(ref this.onLoadedCallback, newValue, oldValue));
            }
        }

        /// <summary>
        /// Which AppDomain event.
        /// </summary>
        public event AppDomainDelegate Closed
        {
            add
            {
                AppDomainDelegate oldValue, newValue;
                do
                {
                    oldValue = this.onClosedCallback;
                    newValue = (AppDomainDelegate)System.Delegate.Combine(oldValue, value);
                } while (oldValue != System.Threading.Interlocked.CompareExchange(ref this.onClosedCallback, newValue, oldValue));
            }

            remove
            {
                AppDomainDelegate oldValue, newValue;
                do
                {
                    oldValue = this.onClosedCallback;
                    newValue = (AppDomainDelegate)System.Delegate.Remove(oldValue, value);
                } while (oldValue != System.Threading.Interlocked.CompareExchange(ref this.onClosedCallback, newValue, oldValue));
            }
        }

        /// <summary>
        /// The instance.
        /// </summary>
        public T Value
        {
            get { return instance; }
            private set { instance = value; }
        }

        /// <summary>
        /// The name of instance.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Has the AppDomain callback been invoked.
        /// </summary>
        public bool WasLoaded { get; private set; }

        /// <summary>
        /// Constructs a new instance.
        /// </summary>
        /// <param name="name">Name of instance.</param>
        public AppDomainInstance(string name)
        {
            Name = name;

            // Create the AppDomain
            appDomain = System.AppDomain.CreateDomain(name, System.AppDomain.CurrentDomain.Evidence, System.AppDomain.CurrentDomain.SetupInformation);

            // Create an instance
            Type type = typeof(T);
            // Returns a remoting proxy; T must be loadable by assembly full name inside the new
            // domain.
            Value = (T)appDomain.CreateInstanceAndUnwrap(type.Assembly.FullName, type.FullName);
        }

        /// <summary>
        /// Called when there are no references to the MBRO.
        /// </summary>
        /// <param name="lease">Lease for the MBRO.</param>
        /// <returns>Renewal time for the AppDomain lease.</returns>
        public TimeSpan Renewal(ILease lease)
        {
            // Infinite renewal keeps this sponsored lease, and so the cross-domain object, alive
            // until Dispose unregisters it.
            return Timeout.InfiniteTimeSpan;
        }

        /// <summary>
        /// Registers this object as sponsor of its own lease so it never expires.
        /// </summary>
        /// <returns>The lease of this object.</returns>
        public override object InitializeLifetimeService()
        {
            lifetime = (ILease)base.InitializeLifetimeService();
            lifetime.Register(this);
            // Lease times can only be changed while the lease is still in the Initial state.
            if (LeaseState.Initial == lifetime.CurrentState)
            {
                lifetime.InitialLeaseTime = Timeout.InfiniteTimeSpan;
            }
            return lifetime;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private void CallCallback(AppDomainDelegate callback, string name)
        {
            if (null != callback)
            {
                // Each handler runs on its own so that one that throws doesn't stop the rest.
                foreach (AppDomainDelegate cb in callback.GetInvocationList())
                {
                    // Exceptions are ignored
                    try { cb(name); }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Has the AppDomain invoke event callbacks.
        /// </summary>
        public void OnLoaded()
        {
            // Invoke the event
            CallCallback(onLoadedCallback, Name);
            
            // Mark instance as loaded
            WasLoaded = true;
        }

        /// <summary>
        /// Has the AppDomain invoke event callbacks.
        /// </summary>
        public void OnClosed()
        {
            // Invoke the event
            CallCallback(onClosedCallback, Name);
        }

        /// <summary>
        /// Shutdown instance and unload AppDomain.
        /// </summary>
        public void Dispose()
        {
            AppDomain domain = appDomain;
            if (null != domain)
            {
                // Clearing the field first makes a repeated Dispose skip the unload.
                appDomain = null;

                // Remove our instance as best we can
                object instance = Value;
                Value = default(T);
                if (null != (instance as IDisposable))
                {
                    try { ((IDisposable)instance).Dispose(); } catch { }
                }

                // Unload the AppDomain
                try
                {
                    // Clean up the instance
                    domain.UnhandledException -= Process.OnUnhandledException;
                    AppDomain.Unload(domain);
                    // Forces collection of objects left over from the unloaded domain.
                    GC.Collect();
                }
                catch { }
            }

            // Terminate the lease
            try
            {
                ILease lifetime = this.lifetime;
                if (null != lifetime)
                {
                    this.lifetime = null;
                    // Stops sponsoring so the lease can expire and this object be released.
                    lifetime.Unregister(this);
                }
            }
            catch { }
        }
    }
}
