/*
 * Manages the lifecycle of loaded components: a cache loads component types from assemblies, and
 * this class creates, starts, stops, installs, uninstalls and unloads them while republishing
 * lifecycle events keyed by component Type. Start brings up the Core component first, then the
 * entries of a hidden AutoStart container, whose values override a type's startup setting, then
 * every other non-manual component. Stops run in reverse order. StartComponent and StopComponent
 * gate on ComponentInfo's atomic state switches, so concurrent calls cannot both start or both
 * stop one component, and run-time starts and stops by type are recorded back into AutoStart.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Jalvaro
{
    public class Components : IDisposable, IComponentFactory<ComponentAttribute, ComponentInfo, IComponent>, IComponents
    {
        /// <summary>
        /// Shared manager; its initializer runs the constructor before the field is assigned.
        /// </summary>
        public static IComponents Instance = new Components();
        /// <summary>
        /// Set at the end of Start and cleared at the end of StopItems; AddInstance reads it to
        /// decide whether a host-supplied instance starts at once.
        /// </summary>
        private bool started;
        private ComponentCache<ComponentAttribute, ComponentInfo, IComponent> _components;
        private FileSystemWatcher _watcher;
        private Events<Type, ComponentEvent, IComponentInfo> _events;
        /// <summary>
        /// Items are keyed by component type name and hold a StartupType; any entry marks its
        /// component manual and overrides the attribute's startup type.
        /// </summary>
        private ItemContainer _autoStart;

        public Components()
        {
            _events = new Events<Type, ComponentEvent, IComponentInfo>();
            _components = new ComponentCache<ComponentAttribute, ComponentInfo, IComponent>(this);
            // Instance is still null only while the static initializer runs this constructor, so
            // the shared manager keeps its AutoStart container under the configuration's
            // components section, while any later manager gets a standalone container.
            if (null == Instance)
            {
                _autoStart = Configuration.Instance.GetContainer(Key.Components);
                _autoStart = _autoStart.AddContainer("AutoStart");
            }
            else
            {
                _autoStart = new ItemContainer("AutoStart");
            }
            // Flags are ORed in, so any already set are kept.
            _autoStart.Attributes |= Attributes.Hidden;
            _autoStart.Permissions |= Permissions.All;

            // Only the cache's Loaded and Unloaded notifications are forwarded; Dispose detaches
            // this handler.
            _components.Events += componentEventHandler;
        }

        public void Dispose()
        {
            // Unload stops the auto-start (manual) components too, and disposes every component.
            Unload();

            // The watcher is nulled after disposal so a second Dispose skips it.
            if (null != _watcher)
            {
                _watcher.Dispose();
                _watcher = null;
            }
            _components.Events -= componentEventHandler;
        }

        /// <summary>
        /// Factory hook with nothing to prepare per component.
        /// </summary>
        public void Initialize(ComponentInfo componentInfo)
        {
            return;
        }

        /// <summary>
        /// Disposes an IDisposable instance; a throwing Dispose is logged with the type's full name
        /// and swallowed. The instance reference on the record is left as is.
        /// </summary>
        public void Destroy(ComponentInfo componentInfo)
        {
            IDisposable component = componentInfo.Component as IDisposable;
            if (null != component)
            {
                String ID = componentInfo.Type.FullName;
                try
                {
                    component.Dispose();
                }
                catch (Exception ex)
                {
                    Log.Instance.Error(ex, "Exception occurred while disposing instance of {0}.", ID);
                }
            }
        }

        /// <summary>
        /// Cache Loaded and Unloaded become Added and Removed events published under the
        /// component's Type; other cache events are dropped.
        /// </summary>
        private void componentEventHandler(object publisher, ComponentCacheEvent cacheEvent, ComponentInfo componentInfo)
        {
            switch (cacheEvent)
            {
                case ComponentCacheEvent.Loaded:
                    _events.Publish(this, componentInfo.Type, ComponentEvent.Added, componentInfo);
                    break;
                case ComponentCacheEvent.Unloaded:
                    _events.Publish(this, componentInfo.Type, ComponentEvent.Removed, componentInfo);
                    break;
            }
        }

        public IEvents<Type, ComponentEvent, IComponentInfo> Events
        {
            get { return _events; }
        }

        /// <summary>Gets the run-time information for components.</summary>
        public IEnumerable<IComponentInfo> Items
        {
            get { return this._components.Items; }
        }
        /// <summary>
        /// Loads without watching, then for each component makes a throwaway instance, calls
        /// Initialize and ShowHelp when it implements IComponentHelp, and destroys it; the instance
        /// is not started here, and any exception is swallowed so the next component still runs.
        /// </summary>
        public void ShowHelp(string path)
        {
            Load(path, false);
            if (_components.Count > 0)
            {
                foreach (ComponentInfo componentInfo in _components.Items)
                {
                    try
                    {
                        this._components.Create(componentInfo.Type);
                        if (null != componentInfo.Component)
                        {
                            IComponentHelp help = componentInfo.Component as IComponentHelp;
                            if (null != help)
                            {
                                help.Initialize();
                                help.ShowHelp();
                            }
                            _components.Destroy(componentInfo.Type);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Same create, use and destroy pass as ShowHelp, calling Install on IComponentSetup
        /// components; a failure is logged with the type name and the loop goes on.
        /// </summary>
        public void Install(string path)
        {
            Load(path, false);
            if (_components.Count > 0)
            {
                foreach (ComponentInfo componentInfo in _components.Items)
                {
                    try
                    {
                        this._components.Create(componentInfo.Type);
                        if (null != componentInfo.Component)
                        {
                            IComponentSetup setup = componentInfo.Component as IComponentSetup;
                            if (null != setup)
                            {
                                Log.Instance.Info("Installing " + componentInfo.Type.FullName);
                                setup.Install();
                            }
                            _components.Destroy(componentInfo.Type);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Instance.Error(ex, "Error running install on component {0}.", componentInfo.Type.FullName);
                    }
                }
            }
        }

        /// <summary>
        /// Mirror of Install that calls Uninstall instead.
        /// </summary>
        public void Uninstall(string path)
        {
            Load(path, false);
            if (_components.Count > 0)
            {
                foreach (ComponentInfo componentInfo in _components.Items)
                {
                    try
                    {
                        this._components.Create(componentInfo.Type);
                        if (null != componentInfo)
                        {
                            IComponentSetup setup = componentInfo.Component as IComponentSetup;
                            if (null != setup)
                            {
                                Log.Instance.Info("Uninstalling " + componentInfo.Type.FullName);
                                setup.Uninstall();
                            }
                            _components.Destroy(componentInfo.Type);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Instance.Error(ex, "Error running uninstall on component {0}.", componentInfo.Type.FullName);
                    }
                }
            }
        }

        ///<summary>Load the components found at the given path.</summary>
        public void Load(string path, bool watchFolder)
        {
            // watchFolder is passed through to the cache; AllLoaded is published without a type id
            // once the cache load returns.
            _components.Load(path, watchFolder);
            _events.Publish(this, ComponentEvent.AllLoaded);
        }

        ///<summary>Stop all components and unload them.</summary>
        public void Unload()
        {
            // With nothing loaded this returns without publishing. Otherwise manual components are
            // stopped too, before the cache unloads.
            if (_components.Count > 0)
            {
                StopItems(true);
                _components.UnLoad();
                _events.Publish(this, ComponentEvent.AllUnloaded);
            }
        }

        #region LifeCycle owner implementation

        ///<summary>Start components starting the Core component and then any others that are set for automatic start. Publishes component starting and started events.</summary>
        public void Start()
        {
            // Core starts first unless its attribute says Manual. A Core that is already running
            // is skipped, which StartComponent's state gate would also do.
            ComponentInfo core;
            if (_components.TryGetValue(Key.Core, out core))
            {
                if (core.Attribute.StartupType != StartupType.Manual)
                {
                    if (ComponentState.Started != core.State)
                    {
                        StartComponent(core);
                    }
                }
            }

            // Each entry's value must be a boxed StartupType or its underlying int for the cast
            // below; an entry whose Id matches no loaded component is logged and skipped.
            if (_autoStart.Items.Count != 0)
            {
                Log.Instance.Info("Starting configured auto start components.");
                ComponentInfo componentInfo;
                foreach (Item item in _autoStart.Items)
                {
                    if (!_components.TryGetValue(item.Id, out componentInfo))
                    {
                        Log.Instance.Error("Auto start component {0} was not found.", item.Id);
                    }
                    else
                    {
                        // Marked manual whatever the stored value, so the general pass below skips
                        // it and a plain Stop leaves it running.
                        componentInfo.IsManual = true;
                        bool start = true;
                        StartupType startupType = (StartupType)item.Value;
                        // AutomaticDelayed is copied onto the attribute but the component still
                        // starts now; Manual suppresses the start. E.g. entry Foo=Manual leaves
                        // Foo stopped even if its attribute says Automatic.
                        if (StartupType.AutomaticDelayed == startupType)
                        {
                            componentInfo.Attribute.StartupType = StartupType.AutomaticDelayed;
                        }
                        else if (StartupType.Manual == startupType)
                        {
                            start = false;
                        }
                        if (start)
                        {
                            try
                            {
                                // StartComponent has already logged and rolled back a failed
                                // start, so swallowing here lets the remaining entries start.
                                StartComponent(componentInfo);
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }
            }

            // Remaining non-manual components start in cache order; ones already started by the
            // steps above fail the ReadyForStart gate and are skipped.
            if (_components.Count > 0)
            {
                foreach (ComponentInfo componentInfo in Items)
                {
                    if (StartupType.Manual != componentInfo.Attribute.StartupType && !componentInfo.IsManual)
                    {
                        try
                        {
                            StartComponent(componentInfo);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }

            // Set even when some components failed to start.
            started = true;

            _events.Publish(this, ComponentEvent.AllStarted);

            Log.Instance.Info("Components started.");
        }

        ///<summary>Stops the components in reverse order; manually started ones are stopped too when includeManual is set.</summary>
        private void StopItems(bool includeManual)
        {
            // With includeManual set, auto-start entries stop first, newest entry first.
            if (includeManual && _autoStart.Items.Count > 0)
            {
                Log.Instance.Info("Running any configured auto start components.");
                // Copied to an array so reversing doesn't touch the container; e.g. entries A, B,
                // C stop as C, B, A.
                Item[] items = new Item[_autoStart.Items.Count];
                _autoStart.Items.CopyTo(items, 0);
                Array.Reverse(items);

                ComponentInfo componentInfo;
                foreach (Item i in items)
                {
                    // Entries with no loaded component are skipped; StopComponent has already
                    // logged a failed stop.
                    if (_components.TryGetValue(i.Id, out componentInfo))
                    {
                        try
                        {
                            StopComponent(componentInfo);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }

            if (this._components.Count > 0)
            {
                // A snapshot of the cache, reversed so the last component enumerated stops first.
                List<ComponentInfo> list = new List<ComponentInfo>(_components.Items);
                ComponentInfo[] array = new ComponentInfo[list.Count];
                list.CopyTo(array, 0);
                Array.Reverse(array);
                foreach (ComponentInfo componentInfo in array)
                {
                    try
                    {
                        // A plain Stop leaves manual components running. Components that are not
                        // started, or have no instance, pass through StopComponent untouched.
                        if (!componentInfo.IsManual || includeManual)
                        {
                            StopComponent(componentInfo);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            // Cleared even if some stops failed.
            started = false;
        }

        /// <summary>Stop components.</summary>
        public void Stop()
        {
            Log.Instance.Info("Stopping components.");
            // Manual components stay running; AllStopped is published only when something is
            // loaded.
            if (_components.Count > 0)
            {
                StopItems(false);
                _events.Publish(this, ComponentEvent.AllStopped);
            }
        }

        #endregion LifeCycle owner implementation

        #region IComponents implementation

        /// <summary>Load a file dynamically while the Components manager is running.</summary>
        public void LoadFile(string path, bool isManual)
        {
            // Adds one assembly's components to the cache; nothing is started here.
            _components.LoadFile(path, isManual);
        }

        /// <summary>Gets the run-time information for a type.</summary>
        public bool TryGetValue(Type type, out IComponentInfo componentInfo)
        {
            // The cache yields the concrete ComponentInfo, which is handed out through the
            // interface-typed out parameter; the other two overloads work the same way.
            ComponentInfo ci;
            bool result = _components.TryGetValue(type, out ci);
            componentInfo = ci;
            return result;
        }

        ///<summary>Gets the run-time information for a component instance.</summary>
        public bool TryGetValue(IComponent component, out IComponentInfo componentInfo)
        {
            ComponentInfo ci;
            bool result = _components.TryGetValue(component, out ci);
            componentInfo = ci;
            return result;
        }

        ///<summary>Gets the run-time information for a type.</summary>
        public bool TryGetValue(string typeName, out IComponentInfo componentInfo)
        {
            ComponentInfo ci;
            bool result = _components.TryGetValue(typeName, out ci);
            componentInfo = ci;
            return result;
        }

        /// <summary>Unload a component.</summary>
        private void _unLoadComponent(String fullPath)
        {
            // Normalised to a full path and matched case-insensitively against each AssemblyPath,
            // so every running component from that file is stopped before the cache unloads it.
            fullPath = Path.GetFullPath(fullPath);
            foreach (IComponentInfo i in _components.Items)
            {
                if (String.Compare(fullPath, i.AssemblyPath, true) == 0)
                {
                    StopComponent((ComponentInfo)i);

                }
            }

            _components.UnLoad(fullPath);
        }

        ///<summary>Start a type of component within an assembly at run-time.</summary>
        public void Start(string fullPath, Type type, bool isManual)
        {
            // Loads the file first so a type from a new assembly can be found; a type that is
            // still not found, or is already Started, is ignored.
            _components.LoadFile(fullPath, isManual);
            ComponentInfo componentInfo;
            if (_components.TryGetValue(type, out componentInfo))
            {
                if (ComponentState.Started != componentInfo.State)
                {
                    StartComponent(componentInfo);
                    // Records the run-time start in AutoStart so the next Start repeats it.
                    HandleAutoStart(componentInfo);
                }
            }
        }

        ///<summary>Start a type of component at run-time.</summary>
        public void Start(Type type)
        {
            ComponentInfo componentInfo;
            if (_components.TryGetValue(type, out componentInfo))
            {
                if (ComponentState.Started != componentInfo.State)
                {
                    StartComponent(componentInfo);
                    HandleAutoStart(componentInfo);
                }
            }
        }

        ///<summary>Stop a type of component at run-time.</summary>
        public void Stop(Type type)
        {
            ComponentInfo componentInfo;
            if (_components.TryGetValue(type, out componentInfo))
            {
                // Only a Started component is stopped; HandleAutoStart then records the stop so
                // the next Start keeps it stopped.
                if (ComponentState.Started == componentInfo.State)
                {
                    StopComponent(componentInfo);
                    HandleAutoStart(componentInfo);
                }
            }
        }

        ///<summary>Add an instance of a component to be managed. This is used of the hosting executable creates an instance of the component.</summary>
        public void AddInstance(IComponent component, Type type)
        {
            // The host-supplied instance is attached to the record, so StartComponent uses it
            // instead of creating one.
            ComponentInfo componentInfo = _components.Load(type, true);
            componentInfo.Component = component;

            // Before Start has run, the instance waits for it; afterwards it starts now unless its
            // attribute is Manual.
            if (started)
            {
                if (StartupType.Manual != componentInfo.Attribute.StartupType)
                {
                    StartComponent(componentInfo);
                }
            }
        }

        ///<summary>Remove an instance of a component to be managed. This is used of the hosting executable creates an instance of the component.</summary>
        public void RemoveInstance(IComponent component)
        {
            ComponentInfo componentInfo;
            if (_components.TryGetValue(component, out componentInfo))
            {
                // Stopping a running instance disposes it and removes its sections before the type
                // leaves the cache; an unknown instance is ignored.
                StopComponent(componentInfo);
                _components.UnLoad(componentInfo.Type);
            }
        }

        public void SetManagementPort(Type type, Type owner, int port)
        {
            ComponentInfo componentInfo = null;

            // Looked up by type; an unknown type is ignored with no event.
            if (_components.TryGetValue(type, out componentInfo))
            {
                // A null owner keeps the current owner while the port is set either way; a failure
                // while publishing ManagementPortChanged is logged and rethrown after the new
                // values are already stored.
                try
                {
                    if (null != owner)
                    {
                        componentInfo.Owner = owner;
                    }
                    componentInfo.ManagementPort = port;
                    _events.Publish(this, componentInfo.Type, ComponentEvent.ManagementPortChanged, componentInfo);
                }
                catch (Exception ex1)
                {
                    Log.Instance.Error(ex1, "Failed during publish process for {0}.", type.FullName);
                    throw;
                }
            }
        }
        #endregion IComponents implementation

        /// <summary>
        /// Keeps AutoStart holding only deviations from the attribute: a state that matches the
        /// attribute deletes the entry, and a deviation writes one. E.g. an Automatic component
        /// stopped at run time gets entry Manual, so the next Start skips it, and starting it again
        /// deletes the entry; a Manual component started at run time gets entry Automatic.
        /// AutomaticDelayed and Disabled leave the container untouched, and errors are logged and
        /// swallowed.
        /// </summary>
        private void HandleAutoStart(ComponentInfo componentInfo)
        {
            try
            {
                switch (componentInfo.Attribute.StartupType)
                {
                    case StartupType.Automatic:
                        if (ComponentState.Started == componentInfo.State)
                        {
                            Item item = _autoStart.GetItem(componentInfo.Type.Name);
                            if (null != item)
                            {
                                _autoStart.Remove(item);
                            }
                        }
                        else
                        {
                            _autoStart.Set(componentInfo.Type.Name, StartupType.Manual);
                        }
                        break;
                    case StartupType.Manual:
                        if (ComponentState.Started == componentInfo.State)
                        {
                            _autoStart.Set(componentInfo.Type.Name, StartupType.Automatic);
                        }
                        else
                        {
                            Item item = _autoStart.GetItem(componentInfo.Type.Name);
                            if (null != item)
                            {
                                _autoStart.Remove(item);
                            }
                        }
                        break;
                }
            }
            catch (Exception ex1)
            {
                Log.Instance.Error(ex1, "Failed changing auto start state for component {0}.", componentInfo.Attribute.Name);
            }
        }

        /// <summary>
        /// Does nothing unless the state is ReadyForStart; on failure it returns to ReadyForStart,
        /// publishes Stopped, disposes and drops the instance, removes its sections and rethrows.
        /// </summary>
        private void StartComponent(ComponentInfo componentInfo)
        {
            // The atomic switch lets exactly one of two concurrent callers run the body.
            if (componentInfo.ChangeToStartingState() == true)
            {
                try
                {
                    Log.Instance.Info("Starting {0}_{1}.", componentInfo.Type.FullName, componentInfo.Version.ToString(4));

                    // An instance supplied through AddInstance is used as is; otherwise the cache
                    // is asked to create one.
                    if (null == componentInfo.Component)
                    {
                        _components.Create(componentInfo.Type);
                    }


                    // Subscribers see Starting before the component's Initialize runs.
                    _events.Publish(this, componentInfo.Type, ComponentEvent.Starting, componentInfo);

                    // Fresh sections named after the attribute's Name are attached to the status
                    // and configuration stores before Initialize and Start run; StopComponent and
                    // the failure path below remove them.
                    Status.Instance.Attach(new ItemContainer(componentInfo.Attribute.Name), Permissions.All);
                    Configuration.Instance.Attach(new ItemContainer(componentInfo.Attribute.Name), Permissions.All);

                    componentInfo.Component.Initialize();
                    componentInfo.Component.Start();

                    Log.Instance.Info("Started {0}.", componentInfo.Type.FullName);
                    // Started is set only after Start returns, so until then the state stays
                    // Starting and StopComponent's gate refuses the component.
                    componentInfo.State = ComponentState.Started;

                    _events.Publish(this, componentInfo.Type, ComponentEvent.Started, componentInfo);
                }
                catch (Exception ex)
                {
                    // Back to ReadyForStart so a later call can retry; the rethrow reaches
                    // callers, and the loops in Start swallow it.
                    componentInfo.State = ComponentState.ReadyForStart;
                    _events.Publish(this, componentInfo.Type, ComponentEvent.Stopped, componentInfo);
                    (componentInfo.Component as IDisposable)?.Dispose();
                    componentInfo.Component = null;
                    Status.Instance.RemoveId(componentInfo.Attribute.Name);
                    Configuration.Instance.RemoveId(componentInfo.Attribute.Name);
                    Log.Instance.Error(ex, "Failed to start component {0}.", componentInfo.Type.FullName);
                    throw;
                }
            }
        }

        private void StopComponent(ComponentInfo componentInfo)
        {
            // The instance is disposed only after Stopped, so subscribers see the info while the
            // instance still exists.
            if (null != componentInfo.Component && componentInfo.ChangeToStoppingState())
            {
                try
                {
                    Log.Instance.Info("Stop {0}_{1}.", componentInfo.Type.FullName, componentInfo.Version.ToString(4));

                    // Stopping is published before the component's Stop runs.
                    _events.Publish(this, componentInfo.Type, ComponentEvent.Stopping, componentInfo);

                    componentInfo.Component.Stop();

                    Log.Instance.Info("Stopped {0}_{1}.", componentInfo.Type.FullName, componentInfo.Version.ToString(4));

                    // Sections are removed only after Stop returns, so they still exist while Stop
                    // runs.
                    ItemContainer section = Configuration.Instance.GetContainer(componentInfo.Attribute.Name);
                    if (null != section)
                    {
                        Configuration.Instance.Remove(section);
                    }

                    section = Status.Instance.GetContainer(componentInfo.Attribute.Name);
                    if (null != section)
                    {
                        Status.Instance.Remove(section);
                    }

                    // The reference is taken before the record is cleared, so the instance can
                    // still be disposed after Stopped.
                    IDisposable component = componentInfo.Component as IDisposable;
                    componentInfo.Component = null;
                    componentInfo.State = ComponentState.ReadyForStart;
                    _events.Publish(this, componentInfo.Type, ComponentEvent.Stopped, componentInfo);

                    if (null != component)
                    {
                        component.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    // If Stop or a removal throws, the record stays Stopping with its instance
                    // attached, so StartComponent and StopComponent both refuse it afterwards; the
                    // error is logged and rethrown.
                    Log.Instance.Error(ex, "Failed to stop component {0}.", componentInfo.Type.FullName);
                    throw;
                }
            }
        }
    }
}
