/*
 * Component lifecycle events; the last three are aliases, so Initialize equals Created and Destroy
 * equals Disposing.
 */
namespace Jalvaro.UI {
    public enum UIComponentEvent {
        CultureChanged,
        Started,
        Stopping,
        Created,
        GroupStarted,
        Disposing,
        Load,
        Execute,
        Initialized,
        Destroyed,

        CurrentCultureChanged = CultureChanged,
        Initialize = Created,
        Destroy = Disposing
    }
}
