/*
 * Pairs a component info with an optional control info; ControlInfo stays null when the second
 * constructor argument is left out.
 */
namespace Jalvaro.UI {
    public class UIComponentEventData {
        public IUIComponentInfo ComponentInfo { get; private set; }
        public IUIControlInfo ControlInfo { get; private set; }

        public UIComponentEventData(IUIComponentInfo uiComponentInfo,
            IUIControlInfo uiControlInfo = null) {
            ComponentInfo = uiComponentInfo;
            ControlInfo = uiControlInfo;
        }
    }
}
