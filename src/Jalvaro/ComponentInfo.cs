/*
 * Run-time record of one component: its lifecycle state, owner type and management port, on top of
 * members from its generic base such as Attribute and AssemblyPath. The state is kept as an int so
 * both transitions can be made atomically with Interlocked.CompareExchange: only ReadyForStart
 * becomes Starting and only Started becomes Stopping. If two threads race the same transition,
 * exactly one gets true. Both constructors begin in ReadyForStart with Automatic startup.
 */
using System;
using System.Threading;

namespace Jalvaro
{
    public class ComponentInfo : ComponentInfoBase<ComponentAttribute, IComponent>, IComponentInfo
    {
        private int _state;

        public ComponentState State { get { return (ComponentState)_state; } set { _state = (int)value; } }
        public Boolean ChangeToStartingState()
        {
            if (Interlocked.CompareExchange(ref _state, (int)ComponentState.Starting, (int)ComponentState.ReadyForStart) != (int)ComponentState.ReadyForStart)
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        public Boolean ChangeToStoppingState()
        {
            if (Interlocked.CompareExchange(ref _state, (int)ComponentState.Stopping, (int)ComponentState.Started) != (int)ComponentState.Started)
            {
                return false;
            }
            else
            {
                return true;
            }
        }
        public Type Owner { get; set; }

        public int ManagementPort { get; set; }

        public ComponentInfo()
        {
            State = ComponentState.ReadyForStart;
            Attribute.StartupType = StartupType.Automatic;
        }

        public ComponentInfo(string assemblyPath)
        {
            AssemblyPath = assemblyPath;
            State = ComponentState.ReadyForStart;
            Attribute.StartupType = StartupType.Automatic;
        }
    }
}
