using System;

namespace Jalvaro
{
    public enum InstanceNotifyEvent
    {
        Online,
        Offline,
        Any
    }

    public interface IInstanceInfo
    {
        string Name { get; }
        dynamic Instance { get; }
    }

    /// <summary>
    /// A registry of named instances by type; subscribers of Events learn when one comes online
    /// or goes offline.
    /// </summary>
    public interface IInstanceNotify
    {
        InstanceNotifyEvents Events { get; }

        void Add<T>(dynamic instance, string name = null);
        T Remove<T>(string name = null);
        T Get<T>(string name = null);
        dynamic Get(Type type, string name);
    }
}
