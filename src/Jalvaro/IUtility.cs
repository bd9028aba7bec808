namespace Jalvaro
{
    /// <summary>
    /// Disabled is zero, so a default value means no action. The same holds for WindowStateAction.
    /// </summary>
    public enum WindowZOrderAction
    {
        Disabled = 0,
        Normal,
        Top,
        Bottom
    }

    public enum WindowStateAction
    {
        Disabled = 0,
        Maximize,
        Minimize,
        Restore,
        Close,
    }

    public enum ConnectionState
    {
        Connecting,
        Connected,
        Disconnected
    }

    /// <summary>
    /// The order matches the Starting, Started, Stopping, Stopped members of ComponentEvent.
    /// </summary>
    public enum ComponentState
    {
        Starting,
        Started,
        Stopping,
        Stopped,
        ReadyForStart = Stopped
    }

    public enum ExecutionRecurrence
    {
        Disabled,
        Once,
        Always
    }

    public enum StartupType
    {
        Manual,     // Manual invocation
        Automatic,  // Automatic invocation
        Required,   // Starts at boot and cannot be disabled
        Hidden,     // Not visible in component tree
        AutomaticDelayed
    }
}
