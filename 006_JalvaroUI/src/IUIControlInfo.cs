using Jalvaro.Common;

namespace Jalvaro.UI {
    /// <summary>
    /// Links one control to its component, group, host and configuration.
    /// </summary>
    public interface IUIControlInfo {
        IUIComponentInfo ComponentInfo { get; }
        IUIComponents Components { get; }
        IUIComponent Component { get; }
        IUIControl Control { get; }
        IUIControlGroup Group { get; }
        IUIControlHost Host { get; }
        IItemContainer Configuration { get; }
    }
}
