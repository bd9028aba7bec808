/*
 * Contract for a host that loads component assemblies from a path, installs them or shows their
 * help, starts and stops them all or by type, and tracks instances that can be looked up by type,
 * instance or type name.
 */
using System;
using System.Collections.Generic;

namespace Jalvaro
{
    public enum ComponentEvent
    {
        AllStarted,
        AllStopped,
        AllLoaded,
        AllUnloaded,
        Added,
        Removed,
        Starting,
        Started,
        Stopping,
        Stopped,
        ManagementPortChanged
    }

    public delegate void ComponentAssemblyEvent(string path);
    public delegate void ComponentInstanceEvent(IComponentInfo componentInfo);

    public interface IComponents
    {
        /// <summary>
        /// Events use the component's Type as context, a ComponentEvent as topic and its
        /// IComponentInfo as data, so a subscriber can follow one component type, one kind of
        /// change, or both.
        /// </summary>
        IEvents<Type, ComponentEvent, IComponentInfo> Events { get; }

        IEnumerable<IComponentInfo> Items { get; }

        void ShowHelp(string path);

        void Install(string path);
        void Uninstall(string path);

        void Load(string path, bool watchFolder);
        void Unload();

        void Start();
        void Stop();

        void LoadFile(string path, bool isManual = false);

        bool TryGetValue(Type type, out IComponentInfo componentInfo);
        bool TryGetValue(IComponent component, out IComponentInfo componentInfo);
        bool TryGetValue(string typeName, out IComponentInfo componentInfo);

        void Start(string fullPath, Type type, bool isManual = false);
        void Start(Type type);

        void Stop(Type type);

        void AddInstance(IComponent component, Type type);
        void RemoveInstance(IComponent component);

        void SetManagementPort(Type type, Type owner, int port);
    }
}
