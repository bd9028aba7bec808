/*
 * Read-only description of one loaded component: attribute and instance, type and assembly file
 * details, current state, and owner with management port.
 */
using System;

namespace Jalvaro
{
    public interface IComponentInfo
    {
        ComponentAttribute Attribute { get; }
        IComponent Component { get; }
        Type Type { get; }

        string AssemblyPath { get; }
        Version Version { get; }
        DateTime LastWriteTimeUtc { get; }

        ComponentState State { get; }

        Type Owner { get; }
        int ManagementPort { get; }
    }
}
