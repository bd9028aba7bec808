/*
 * Finds component types in assembly files, keeps one info record per type, and creates or destroys
 * the instances through a factory. Load scans a folder and can also watch it. It passes each file
 * to LoadFile, which inspects the assembly in the reflection-only context. There it picks public
 * concrete types that implement TComponent and builds an info record from each type's attribute
 * data. Instances are made later by Create, which loads the assembly for execution and has the
 * factory initialize the result. Each load, unload, create and destroy is announced to the Events
 * subscribers through ExecuteEvents.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;

namespace Jalvaro
{
    /// <summary>Class to create component of specified implementation type</summary>
    public class ComponentCache<TComponentAttribute, TComponentInfo, TComponent>
        where TComponentAttribute : Attribute
        where TComponentInfo : ComponentInfoBase<TComponentAttribute, TComponent>
        where TComponent : class
    {
        /// <summary>Dictionary: component-type, component-info</summary>
        private ConcurrentDictionary<Type, TComponentInfo> m_Components;
        /// <summary>
        /// Created by the first Load call that asks for watching, and disposed by UnLoad(); while
        /// it is set, later Load calls keep watching the first folder.
        /// </summary>
        private FileSystemWatcher m_Watcher;
        /// <summary>
        /// Runs Initialize after an instance is created and Destroy before it is released; the
        /// cache itself only sets and clears the Component reference.
        /// </summary>
        private IComponentFactory<TComponentAttribute, TComponentInfo, TComponent> m_ComponentFactory;
        /// <summary>
        /// Combined delegate of all subscribers; the Events accessors replace it atomically and
        /// ExecuteEvents reads a single snapshot of it.
        /// </summary>
        private ComponentCacheDelegate<TComponentInfo> m_OnEvent;
        private string m_ExtensionValue;

        public event ComponentCacheDelegate<TComponentInfo> Events
        {
            // Lock-free subscribe: the combined delegate is built from the value just read and is
            // stored only if no other thread has replaced the field meanwhile; otherwise the loop
            // retries with the new value. Remove works the same way.
            add { ComponentCacheDelegate<TComponentInfo> initial, computed; do { initial = m_OnEvent; computed = (ComponentCacheDelegate<TComponentInfo>)Delegate.Combine(initial, value); } while (System.Threading.Interlocked.CompareExchange(ref m_OnEvent, computed, initial) != initial); }
            remove { ComponentCacheDelegate<TComponentInfo> initial, computed; do { initial = m_OnEvent; computed = (ComponentCacheDelegate<TComponentInfo>)Delegate.Remove(initial, value); } while (System.Threading.Interlocked.CompareExchange(ref m_OnEvent, computed, initial) != initial); }
        }

        /// <summary>Extension for search via Directory.GetFiles-method</summary>
        public string m_Extension { get => m_ExtensionValue; private set => m_ExtensionValue = value; }

        /// <summary>
        /// A static constructor runs once per closed generic type, so each distinct set of type
        /// arguments adds its own resolve handler to the application domain.
        /// </summary>
        static ComponentCache()
        {
            AppDomain currentDomain = AppDomain.CurrentDomain;
            // Reflection-only loads do not resolve dependencies on their own; without this
            // handler, inspecting an assembly whose types refer to other assemblies can fail in
            // GetTypes.
            currentDomain.ReflectionOnlyAssemblyResolve += CurrentDomain_ReflectionOnlyAssemblyResolve;
        }

        /// <summary>
        /// Constructor - setup environment
        /// </summary>
        /// <param name="componentFactory">Component factory responsible for creating and destroying component</param>
        /// <param name="extension">[optional] Extension to search via Directory.GetFiles-method</param>
        public ComponentCache(IComponentFactory<TComponentAttribute, TComponentInfo, TComponent> componentFactory, String extension = ".dll")
        {
            m_Components = new ConcurrentDictionary<Type, TComponentInfo>();
            this.m_ComponentFactory = componentFactory;
            // Only a missing dot is added: "dll" becomes ".dll", while ".dll" is kept as given.
            // The value serves both as the "*" + extension search filter and in the
            // case-insensitive extension check of GetComponentTypes.
            if (!extension.Contains("."))
            {
                m_Extension = "." + extension;
            }
            else
            {
                m_Extension = extension;
            }
        }

        /// <summary>
        /// Count of element in cache
        /// </summary>
        public int Count
        {
            get
            {
                return m_Components.Count;
            }
        }

        public IEnumerable<TComponentInfo> Items
        {
            get
            {
                return this.m_Components.Values;
            }
        }

        /// <summary>
        /// Method for getting type tied with specified componentname
        /// </summary>
        /// <param name="type">Type of requested declared component</param>
        /// <param name="componentInfo">When method returns false - default</param>
        /// <returns>
        /// True is component has been found, otherwise false.
        /// </returns>
        public bool TryGetValue(Type type, out TComponentInfo componentInfo)
        {
            // Types of a reflection-only load are other objects than the loaded ones callers hold,
            // so the match is by assembly-qualified name.
            foreach (var item in m_Components)
            {
                if (type.AssemblyQualifiedName == item.Key.AssemblyQualifiedName)
                {
                    componentInfo = item.Value;
                    return true;
                }
            }
            componentInfo = default(TComponentInfo);
            return false;
        }

        /// <summary>
        /// Method for getting type tied with specified instance
        /// </summary>
        /// <param name="component">Declared instance of backend instance</param>
        /// <param name="componentInfo">When method returns false - default</param>
        /// <returns>
        /// True is component has been found, otherwise false.
        /// </returns>
        public bool TryGetValue(TComponent component, out TComponentInfo componentInfo)
        {
            foreach (var item in m_Components)
            {
                // Matches by reference identity, not equality; a null argument matches the first
                // info whose instance was never created or has been destroyed.
                if (Object.ReferenceEquals(component, item.Value.Component))
                {
                    componentInfo = item.Value;
                    return true;
                }
            }
            componentInfo = default(TComponentInfo);
            return false;
        }

        /// <summary>
        /// Method for getting type tied with specified componentname
        /// </summary>
        /// <param name="typeName">Name of requested declared component - name of component's type</param>
        /// <param name="componentInfo">When method returns false - default</param>
        /// <returns>
        /// True is component has been found, otherwise false.
        /// </returns>
        public bool TryGetValue(string typeName, out TComponentInfo componentInfo)
        {
            foreach (var item in m_Components)
            {
                // Compares the short type name without its namespace; if two cached types share a
                // name, the one returned depends on the dictionary's enumeration order.
                if (typeName == item.Key.Name)
                {
                    componentInfo = item.Value;
                    return true;
                }
            }
            componentInfo = default(TComponentInfo);
            return false;
        }

        /// <summary>
        /// Create all modules
        /// </summary>
        public void Create()
        {
            foreach (TComponentInfo componentInfo in m_Components.Values)
            {
                // A failure in one component is swallowed so the rest are still created; the
                // failed info keeps whatever Component value it had reached.
                try
                {
                    CreateComponent(componentInfo);
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Destroys all modules
        /// </summary>
        public void Destroy()
        {
            foreach (TComponentInfo componentInfo in m_Components.Values)
            {
                // As in Create(), one component failing to be destroyed does not stop the others.
                try
                {
                    DestroyComponent(componentInfo);
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Create component
        /// </summary>
        /// <param name="type">Type of component</param>
        /// <returns>Instance of type</returns>
        public TComponentInfo Create(Type type)
        {
            // Uses the dictionary's own Type equality, not the name match of TryGetValue(Type); an
            // unknown type returns default and creates nothing.
            if (m_Components.TryGetValue(type, out TComponentInfo componentInfo))
            {
                CreateComponent(componentInfo);
                return componentInfo;
            }
            return default(TComponentInfo);
        }

        /// <summary>
        /// Destroy component
        /// </summary>
        /// <param name="type">Type of component</param>
        public void Destroy(Type type)
        {
            if (m_Components.TryGetValue(type, out TComponentInfo componentInfo))
            {
                DestroyComponent(componentInfo);
            }
        }

        /// <summary>
        /// Load/populate component instances
        /// </summary>
        public void Load(string path, bool watchFolder)
        {
            Log.Instance.Info("Populating {0} in {1} ...", m_Extension, path);

            var filter = "*" + m_Extension;
            // The watcher is created only once; a later call with watchFolder set but a different
            // path scans that path without watching it.
            if (watchFolder && m_Watcher == null)
            {
                m_Watcher = new FileSystemWatcher();
                m_Watcher.Created += new FileSystemEventHandler(M_Watcher_OnChanged);
                m_Watcher.Deleted += new FileSystemEventHandler(M_Watcher_OnChanged);
                // IncludeSubdirectories stays at its default false, so only files placed directly
                // in path raise events, while the scan below also covers subfolders.
                m_Watcher.Filter = filter;
                m_Watcher.Path = path;
                m_Watcher.EnableRaisingEvents = true;
            }

            // Every matching file is loaded at once, in the order GetFiles returns them; a type
            // already in the dictionary is not stored again.
            string[] files = Directory.GetFiles(path, filter, SearchOption.AllDirectories);
            foreach (var item in files)
            { LoadFile(item); }
        }

        /// <summary>
        /// Unloads all components
        /// </summary>
        public void UnLoad()
        {
            Log.Instance.Info("UnLoading ...");

            // The watcher is disposed first so no file event can load or unload components while
            // the cache is being emptied.
            if (m_Watcher != null)
            {
                m_Watcher.Dispose();
                m_Watcher = null;
            }

            // Enumerating a ConcurrentDictionary while UnLoadType removes from it is allowed. Each
            // removal fires Unloaded and destroys a live instance, and a failure is logged without
            // stopping the loop.
            foreach (TComponentInfo componentInfo in m_Components.Values)
            {
                try
                {
                    UnLoadType(componentInfo.Type);
                }
                catch (Exception ex)
                {
                    Log.Instance.Error(ex);
                }
            }
        }

        /// <summary>
        /// Load components by loading assembly from file
        /// </summary>
        /// <param name="file">Assembly file</param>
        /// <param name="isManual">Component is loaded manually</param>
        public void LoadFile(string file, bool isManual = false)
        {
            LoadFile(file, isManual, null);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void LoadFile(string file, bool isManual, List<TComponentInfo> componentInfos)
        {
            // Normalized to an absolute path so that UnLoad(file) can match AssemblyPath against
            // the watcher's full paths.
            file = Path.GetFullPath(file);

            var components = GetComponentTypes(file);
            foreach (var type in components)
            {
                var componentInfo = LoadComponent(file, type, isManual);
                if (componentInfo != null && componentInfos != null)
                {
                    // LoadComponent returns null when the type is already cached or loading
                    // failed; such a type is not listed.
                    componentInfos.Add(componentInfo);
                }
            }
        }

        /// <summary>
        /// Load component of specified type
        /// </summary>
        /// <param name="type">Type to load</param>
        /// <returns>Return component info</returns>
        public TComponentInfo Load(Type type, bool isManual = false)
        {
            // The info records the assembly's location on disk, which CreateComponent later passes
            // to Assembly.LoadFrom; the runtime type itself becomes the dictionary key.
            return LoadComponent(type.Assembly.Location, type, isManual);
        }

        /// <summary>
        /// Remove instances created by specific file, ALL items found in the file
        /// are removed, not on the basis of individual components.
        /// </summary>
        /// <param name="file">File path</param>
        public void UnLoad(string file)
        {
            UnLoad(file, null);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void UnLoad(string file, List<TComponentInfo> componentInfos)
        {
            file = Path.GetFullPath(file);

            foreach (TComponentInfo componentInfo in m_Components.Values)
            {
                // Compares ignoring case under the current culture, so paths that differ only in
                // letter case count as the same file.
                if (String.Compare(file, componentInfo.AssemblyPath, true) == 0)
                {
                    TComponentInfo removedComponentInfo = UnLoadType(componentInfo.Type);
                    if (removedComponentInfo != null && componentInfos != null)
                    {
                        componentInfos.Add(removedComponentInfo);
                    }
                }
            }
        }

        /// <summary>
        /// Removes IComponent instance for component
        /// </summary>
        public void UnLoad(Type type)
        {
            UnLoadType(type);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void CreateComponent(TComponentInfo componentInfo)
        {
            // An existing instance is kept, so calling Create twice does not make a second one.
            if (componentInfo.Component == null)
            {
                var assembly = LoadAssembly(componentInfo.AssemblyPath);
                // LoadFrom loads the file for execution, separately from the reflection-only copy
                // used for discovery, and the type is created by its full name. CreateInstance
                // returns null when no type of that name exists, and a type not assignable to
                // TComponent makes the cast throw.
                componentInfo.Component = (TComponent)assembly.CreateInstance(componentInfo.Type.FullName);
                // The factory is called even when the instance came back null, but the Created
                // event is raised only for a non-null instance.
                m_ComponentFactory.Initialize(componentInfo);
                if (componentInfo.Component != null)
                {
                    ExecuteEvents(ComponentCacheEvent.Created, componentInfo);
                }
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void DestroyComponent(TComponentInfo componentInfo)
        {
            if (componentInfo.Component != null)
            {
                // Disposing is raised before the factory destroys the instance, so handlers still
                // see a live component.
                ExecuteEvents(ComponentCacheEvent.Disposing, componentInfo);
                m_ComponentFactory.Destroy(componentInfo);
                // Clearing the reference lets a later CreateComponent build a fresh instance for
                // the same info.
                componentInfo.Component = null;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void ExecuteEvents(ComponentCacheEvent @event, TComponentInfo componentInfo)
        {
            // A single snapshot is read, so a subscriber added or removed during dispatch does not
            // change this call.
            ComponentCacheDelegate<TComponentInfo> handler = m_OnEvent;
            if (handler != null)
            {
                // Get invocation list
                foreach (ComponentCacheDelegate<TComponentInfo> eventHandler in handler.GetInvocationList())
                {
                    // Execute handler in try/catch envelope
                    try
                    {
                        // Each handler runs in its own try block, so one throwing handler does not
                        // stop the later ones; its exception is only logged.
                        eventHandler(this, @event, componentInfo);
                    }
                    catch (Exception ex)
                    {
                        Log.Instance.Error(ex, "Exception in event handler");
                    }
                }
            }
        }

        private TComponentInfo LoadComponent(string assemblyPath, Type type, bool isManual)
        {
            TComponentInfo newComponentInfo = default(TComponentInfo);
            TComponentInfo componentInfo;
            try
            {
                // TComponentInfo needs a public parameterless constructor; without one, the
                // exception is swallowed below and the type is skipped.
                componentInfo = (TComponentInfo)Activator.CreateInstance(typeof(TComponentInfo));
                componentInfo.Type = type;
                componentInfo.AssemblyPath = assemblyPath;
                componentInfo.IsManual = isManual;

                // Attributes of a reflection-only type cannot be instantiated, so only their
                // constructor and named arguments are available, through CustomAttributeData.
                var attributes = CustomAttributeData.GetCustomAttributes(type);

                // A type is cached when it carries any custom attribute, even one that is not
                // TComponentAttribute; its info then keeps the Attribute instance's own defaults.
                if (attributes.Count > 0)
                {
                    foreach (var attribute in attributes)
                    {
                        // Matched by full name because the reflection-only attribute type is a
                        // different Type object from typeof(TComponentAttribute).
                        if (attribute.AttributeType.FullName == typeof(TComponentAttribute).FullName)
                        {
                            // Constructor arguments go to the properties of the same name, then
                            // named arguments, onto the info's existing Attribute instance.
                            ParameterInfo[] parameters = attribute.Constructor.GetParameters();
                            for (int i = 0; i < parameters.Length; i++)
                            {
                                // Each constructor argument goes to the public property named like
                                // its parameter, ignoring case. For example, a parameter "name"
                                // given "Alpha" sets Attribute.Name to "Alpha". A parameter with
                                // no such property is skipped.
                                PropertyInfo pi = componentInfo.Attribute.GetType().GetProperty(parameters[i].Name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                                if (null != pi)
                                {
                                    pi.SetValue(componentInfo.Attribute, attribute.ConstructorArguments[i].Value, null);
                                }
                            }
                            foreach (var field in attribute.NamedArguments)
                            {
                                TComponentAttribute pluginAttribute = componentInfo.Attribute;
                                // Named arguments are matched case-sensitively and only to
                                // properties; a named argument that sets a field finds no property
                                // and is ignored.
                                PropertyInfo fi = pluginAttribute.GetType().GetProperty(field.MemberInfo.Name);
                                if (null != fi)
                                {
                                    fi.SetValue(componentInfo.Attribute, field.TypedValue.Value, null);
                                }
                            }
                        }
                    }

                    // If the type is already cached, GetOrAdd returns the cached info, which is
                    // then returned to the caller, and the freshly built one is dropped.
                    newComponentInfo = m_Components.GetOrAdd(type, componentInfo);
                    // Loaded fires only for the info actually stored by this call, so loading the
                    // same type twice raises it once.
                    if (newComponentInfo == componentInfo)
                    {
                        ExecuteEvents(ComponentCacheEvent.Loaded, newComponentInfo);
                    }
                }
            }
            catch { }
            // Any exception while building the info leaves default here, so the caller gets no
            // info for that type.
            return newComponentInfo;
        }

        /// <summary>
        /// Removes the info for the exact Type key and returns it, or default when the type was not
        /// cached.
        /// </summary>
        private TComponentInfo UnLoadType(Type type)
        {
            TComponentInfo removedComponentInfo = default(TComponentInfo);

            if (m_Components.TryRemove(type, out removedComponentInfo))
            {
                // Unloaded is raised while the instance may still exist; DestroyComponent then
                // raises Disposing and calls the factory, so a live component yields Unloaded
                // followed by Disposing.
                ExecuteEvents(ComponentCacheEvent.Unloaded, removedComponentInfo);
                if (removedComponentInfo.Component != null)
                {
                    DestroyComponent(removedComponentInfo);
                }
            }
            return removedComponentInfo;
        }

        private IEnumerable<Type> GetComponentTypes(string assemblyPath)
        {
            var result = new List<Type>();
            // A wrong extension is only logged at Debug level; the file is still inspected.
            if (Path.GetExtension(assemblyPath).Equals(m_Extension, StringComparison.CurrentCultureIgnoreCase) == false)
            {
                Log.Instance.Debug("Incorrect file extension (correct extension: {0})! Ignoring file: {1}", m_Extension, assemblyPath);
            }

            Assembly assembly = LoadAssemblyRO(assemblyPath);
            // An assembly that does not pass Security.Sign.IsMatch is treated like one that failed
            // to load, so none of its types are returned.
            if ( Security.Sign.IsMatch(assembly) == false)
            {
                assembly = null;
            }

            if (assembly != null)
            {
                try
                {
                    foreach (var type in assembly.GetTypes())
                    {
                        // GetInterface matches by full name ignoring case, which works across the
                        // reflection-only boundary. It only finds interfaces, so types are found
                        // only when TComponent is an interface type.
                        if (type.IsPublic && !type.IsAbstract && type.GetInterface(typeof(TComponent).FullName, true) != null)
                        {
                            result.Add(type);
                        }
                    }
                }
                catch (ReflectionTypeLoadException ex)
                {
                    // GetTypes throws before returning any type, so result stays empty for such an
                    // assembly; each loader exception message is written out at Warning level.
                    if (Log.Instance.IsEnabled(LogLevel.Warning))
                    {
                        StringBuilder builder = new StringBuilder();
                        builder.AppendFormat("Loading assembly '{0}' caused{1}", assemblyPath, Environment.NewLine);

                        foreach (Exception exSub in ex.LoaderExceptions)
                        {
                            builder.AppendFormat("ExceptionMessage: {0}{1}", exSub.Message, Environment.NewLine);
                        }

                        Log.Instance.Warning(builder.ToString());
                    }
                }
                catch (Exception ex)
                {
                    // Any other failure is logged, and the file contributes no types.
                    Log.Instance.Error(ex, "Loading assembly {0} caused an exception", assemblyPath);
                }
            }
            return result;
        }

        /// <summary>
        /// Runs on a watcher thread, concurrently with other callers; only Created and Deleted are
        /// subscribed, so renamed or rewritten files are not picked up.
        /// </summary>
        private void M_Watcher_OnChanged(object sender, FileSystemEventArgs e)
        {
            // Exceptions are swallowed so that none escapes into the watcher's thread.
            try
            {
                if (e.ChangeType == WatcherChangeTypes.Created)
                {
                    Log.Instance.Info("Added assembly: " + e.FullPath);
                    List<TComponentInfo> components = new List<TComponentInfo>();
                    // Every info LoadFile returns, whether newly stored or already cached, is
                    // collected, and Added is raised for each after any Loaded event.
                    LoadFile(e.FullPath, false, components);
                    foreach (var item in components)
                    {
                        ExecuteEvents(ComponentCacheEvent.Added, item);
                    }
                }
                else if (e.ChangeType == WatcherChangeTypes.Deleted)
                {
                    Log.Instance.Info("Removed assembly: " + e.FullPath);
                    List<TComponentInfo> components = new List<TComponentInfo>();
                    // For each type that came from the deleted file, Removed is raised after
                    // Unloaded, and after Disposing for a live instance.
                    UnLoad(e.FullPath, components);
                    foreach (var item in components)
                    {
                        ExecuteEvents(ComponentCacheEvent.Removed, item);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private Assembly LoadAssembly(string assemblyPath)
        {
            // Loads the file for execution; CreateComponent needs this copy because types from the
            // reflection-only load cannot be instantiated.
            return Assembly.LoadFrom(assemblyPath);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [System.Diagnostics.DebuggerStepThrough]
        private Assembly LoadAssemblyRO(string assemblyPath)
        {
            Assembly assembly = null;
            try
            {
                // A reflection-only load lets the types be inspected without running any code from
                // the file; on failure it returns null after a Warning log.
                assembly = Assembly.ReflectionOnlyLoadFrom(assemblyPath);
            }
            catch (Exception ex)
            {
                if (Log.Instance.IsEnabled(LogLevel.Warning))
                {
                    Log.Instance.Warning("Loading assembly '{0}'{1}ExceptionMessage: {2}", assemblyPath, Environment.NewLine, ex.Message);
                }
            }
            return assembly;
        }

        private static Assembly CurrentDomain_ReflectionOnlyAssemblyResolve(object sender, ResolveEventArgs args)
        {
            // Loads a dependency into the reflection-only context by the display name the runtime
            // asks for.
            return Assembly.ReflectionOnlyLoad(args.Name);
        }
    }
}
