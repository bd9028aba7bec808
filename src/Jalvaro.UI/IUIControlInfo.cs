/*
 * Links one control to its component, the component's info, the shared component set, its group,
 * its host and its configuration.
 */
using Jalvaro;

namespace Jalvaro.UI {
    public interface IUIControlInfo {
        IUIComponentInfo ComponentInfo { get; }
        IUIComponents Components { get; }
        IUIComponent Component { get; }
        IUIControl Control { get; }
        IUIControlGroup ControlGroup { get; }
        IUIControlHost ControlHost { get; }
        IItemContainer Configuration { get; }
    }
}
