/*
 * Context given to a component: its attribute, the shared component set, its configuration, and
 * its controls, which the indexer looks up by IUIControl.
 */
using System.Collections.Generic;
using Jalvaro;

namespace Jalvaro.UI {
    public interface IUIComponentInfo {
        UIComponentAttribute Attribute { get; }
        IUIComponents Components { get; }
        IUIComponent Component { get; }
        IEnumerable<IUIControlInfo> Controls { get; }
        IUIControlInfo this[IUIControl uiControl] { get; }
        IItemContainer Configuration { get; }
    }
}
