using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Jalvaro
{
    /// <summary>
    /// Manages AppDomain instances.
    /// </summary>
    /// <typeparam name="T">Type to be used in AppDomains.</typeparam>
    public class AppDomainFactory<T> : IDisposable, IInstanceFactory where T : MarshalByRefObject
    {
        /// <summary>
        /// Configuration of AppDomains to manage.
        /// </summary>
        private ItemContainer configuration;

        /// <summary>
        /// Map of AppDomains instances managed by this factory; pool threads insert into it, so it
        /// is a concurrent one.
        /// </summary>
        private static ConcurrentDictionary<string, AppDomainInstance<T>> instances = new ConcurrentDictionary<string, AppDomainInstance<T>>();

        /// <summary>
        /// Starts up the managed instances based on the configuration.
        /// </summary>
        /// <param name="configuration">Managed instance configuration.</param>
        public void Start(ItemContainer configuration)
        {
            // Start is one-shot: once a configuration is held, later calls with another container
            // are ignored until Dispose clears it.
            if (null == this.configuration)
            {
                this.configuration = configuration;
                // Subscribing before the autostart loop means items added or changed while the
                // loop runs are also handled through OnConfigurationEvent.
                this.configuration.Events.Subscribe(this, OnConfigurationEvent);

                // Execute all the autostart instances
                foreach (Item item in this.configuration.Items)
                {
                    // An item's value is its autostart flag; only items set to true are started
                    // here.
                    if (true == item.Value)
                    {
                        Start(item.Id);
                    }
                }
            }
        }

        /// <summary>
        /// Records configuration events.
        /// </summary>
        /// <param name="publisher">Source of the event.</param>
        /// <param name="path">Path of the item subject to the event.</param>
        /// <param name="changeType">Type of the configuration change (e.g. 'Removed').</param>
        /// <param name="item">Item subject to the event.</param>
        /// <returns>Returns true if the event should be recorded.</returns>
        private bool OnConfigurationEvent(object publisher, string path, ItemEvent changeType, Item item)
        {
            // Only direct children of the managed container are acted on; events for deeper items
            // are ignored.
            if (configuration == item.Parent)
            {
                switch (changeType)
                {
                    // Start the newly added instance
                    case ItemEvent.Added:
                        // An added item that is already running, or whose flag is false, is left
                        // alone.
                        if (false == instances.ContainsKey(item.Id) &&
                            true == item.Value)
                        {
                            Start(item.Id);
                        }
                        break;


                    // Update autostart if necessary
                    case ItemEvent.Changed:
                        // A change to true starts the instance, or raises Activate if it already
                        // runs; a change to false raises Shutdown for it.
                        if (true == item.Value)
                        {
                            Start(item.Id);
                        }
                        else
                        {
                            Shutdown(item.Id);
                        }
                        break;

                    
                    // Shutdown the newly removed instance
                    case ItemEvent.Removed:
                        Shutdown(item.Id);
                        break;
                }
            }

            // Always true, so every configuration event stays recorded whatever the outcome.
            return true;
        }

        /// <summary>
        /// Shuts down all AppDomain instances.
        /// </summary>
        public void Dispose()
        {
            if (null != configuration)
            {
                // Unsubscribe before raising Shutdown so that configuration writes made by
                // subscribers don't re-enter this factory.
                configuration.Events.Unsubscribe(this, OnConfigurationEvent);
                configuration = null;
            }
            
            // Instances are announced as Shutdown and then disposed, which unloads their
            // AppDomains, since the map is cleared afterwards and no later Closed finds them.
            foreach (KeyValuePair<string, AppDomainInstance<T>> pair in instances)
            {
                OnInstanceEvent(pair.Key, InstanceFactoryEvent.Shutdown, pair.Value);
                pair.Value.Closed -= OnClosed;
                try { pair.Value.Dispose(); } catch { }
            }

            // The map is static, so clearing it forgets instances for every factory of the same T.
            instances.Clear();
        }

        /// <summary>
        /// Callback for external consumers of this instance.
        /// </summary>
        public event InstanceFactoryDelegate Events;

        /// <summary>
        /// Has the factory invoke event callbacks.
        /// </summary>
        /// <param name="name">Name of instance.</param>
        /// <param name="eventType">Event.</param>
        /// <param name="instance">Instance.</param>
        private void OnInstanceEvent(string name, InstanceFactoryEvent eventType, AppDomainInstance<T> instance)
        {
            // Nothing is notified while no subscriber is attached.
            InstanceFactoryDelegate events = Events;
            if (null == events)
            {
                return;
            }
            foreach (InstanceFactoryDelegate callback in events.GetInvocationList())
            {
                try
                {
                    callback(name, eventType, instance);
                }
                catch (Exception)
                {
                    // A failing Started handler stops the remaining handlers, but the failure
                    // isn't rethrown; a failure in any other event lets the rest run.
                    if (InstanceFactoryEvent.Started == eventType)
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Return if an instance is already started.
        /// </summary>
        /// <param name="name">Name of instance.</param>
        /// <returns>Returns true if the instance is currently started.</returns>
        public bool IsStarted(string name)
        {
            // Reads the stored autostart flag, defaulting to false for unknown names, rather than
            // looking at the running map.
            return configuration.Get(name, (object)false);
        }

        /// <summary>
        /// Return if an instance exists with given name.
        /// </summary>
        /// <param name="name">Name of instance.</param>
        /// <returns>Returns true if the instance exists.</returns>
        public bool InstanceExists(string name)
        {
            return configuration.HasId(name);
        }

        /// <summary>
        /// Adds an instance with given name.
        /// </summary>
        /// <param name="name">Name of instance.</param>
        /// <returns>Returns true if the instance was added. False if already exists.</returns>
        public bool Add(string name)
        {
            // A null result from Set means the name was not added; a new entry starts with
            // autostart off.
            if (null == configuration.Set(name, false))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Removes an instance with given name.
        /// </summary>
        /// <param name="name">Name of instance.</param>
        public void Remove(string name)
        {
            configuration.RemoveId(name);
        }

        /// <summary>
        /// Start an instance.
        /// </summary>
        /// <param name="name">Instance name to start.</param>
        /// <returns>Returns true if the instance was started.</returns>
        public bool Start(string name)
        {
            bool result;

            // Instance is not one known so bail
            if (false == configuration.HasId(name))
            {
                return false;
            }

            result = false;
            
            // Instance is already created, don't start it again
            AppDomainInstance<T> instance;
            // An already running instance is only told to Activate; if that throws it is dropped
            // and disposed, and a fresh domain is built below.
            if (true == instances.TryGetValue(name, out instance))
            {
                try
                {
                    // OnInstanceEvent swallows handler exceptions and skips a missing subscriber,
                    // so this catch is only a last guard.
                    OnInstanceEvent(name, InstanceFactoryEvent.Activate, instance);
                    return true;
                }
                catch
                {
                    instances.TryRemove(name, out _);
                    try { instance.Dispose(); } catch { }
                    instance = null;
                }
            }
            
            // Announce that we're about to start this instance
            OnInstanceEvent(name, InstanceFactoryEvent.Starting, null);
            
            try
            {
                // Start the instance on a background thread
                instance = new AppDomainInstance<T>(name);
                // Handlers are attached before the work item runs, so a load or close callback
                // from the new domain is not missed.
                instance.Loaded += OnLoaded;
                instance.Closed += OnClosed;
                if (null != instance)
                {
                    // The Started notification, map insertion and flag write run on a pool thread,
                    // so a true result means queued, not yet registered.
                    System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(state =>
                    {
                        try
                        {
                            OnInstanceEvent(name, InstanceFactoryEvent.Started, instance);
                            // If a second Start inserted the name meanwhile, this instance is not
                            // stored, so it is unhooked and disposed, which unloads its domain.
                            if (false == instances.TryAdd(name, instance))
                            {
                                instance.Loaded -= OnLoaded;
                                instance.Closed -= OnClosed;
                                try { instance.Dispose(); } catch { }
                                return;
                            }
                            // Setting the flag to true raises Changed, which re-enters Start and
                            // sends Activate for the now-mapped instance.
                            configuration.Set(name, true);
                        }
                        catch (Exception e)
                        {
                            Log.Instance.Error(e, Strings.AppDomainInstanceFactory_CallbackException, name);
                        }
                    }));
                    result = true;
                }
            }
            catch (Exception e)
            {
                Log.Instance.Error(e, Strings.AppDomainInstanceFactory_FailedToCreateAppDomain);
            }
            finally
            {
                // Shutdown instance if failed to start on a background thread
                if (false == result)
                {
                    if (null != instance)
                    {
                        try { instance.Dispose(); } catch { }
                        instance.Loaded -= OnLoaded;
                        instance.Closed -= OnClosed;
                        instance = null;
                    }
                    OnInstanceEvent(name, InstanceFactoryEvent.FailedToStart, null);
                }
            }
            
            // Return true if instance is started
            return result;
        }

        /// <summary>
        /// Shutdown an instance with given name.
        /// </summary>
        /// <param name="name">Name of instance.</param>
        protected bool Shutdown(string name)
        {
            AppDomainInstance<T> instance = null;
            var result = instances.TryGetValue(name, out instance);
            if (result)
            {
                // Only announces shutdown; the instance stays mapped until its Closed callback
                // runs OnClosed.
                OnInstanceEvent(name, InstanceFactoryEvent.Shutdown, instance);
            }
            return result;
        }

        /// <summary>
        /// Stop an instance with given name.
        /// </summary>
        /// <param name="name">Name of instance.</param>
        public void Stop(string name)
        {
            // Turn off autostart for this instance
            configuration.Set(name, false);
        }

        /// <summary>
        /// Raises Running once; the handler detaches itself so later loads of the same instance are
        /// not reported again.
        /// </summary>
        public void OnLoaded(string name)
        {
            AppDomainInstance<T> instance = null;
            if (instances.TryGetValue(name, out instance))
            {
                instance.Loaded -= OnLoaded;
                OnInstanceEvent(name, InstanceFactoryEvent.Running, instance);
            }
        }

        /// <summary>
        /// Removes the instance from the map before announcing Dispose, so a Start inside a Dispose
        /// handler creates a fresh one.
        /// </summary>
        public void OnClosed(string name)
        {
            try
            {
                AppDomainInstance<T> instance = null;
                if (instances.TryGetValue(name, out instance))
                {
                    instances.TryRemove(name, out _);
                    instance.Closed -= OnClosed;
                    OnInstanceEvent(name, InstanceFactoryEvent.Dispose, instance);
                }
            }
            catch (Exception e)
            {
                Log.Instance.Error(e, Strings.AppDomainFactory_FailedToCloseAppDomain, name);
            }
        }
    }
}
