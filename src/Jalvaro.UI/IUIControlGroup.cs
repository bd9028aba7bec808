using System.Collections.Generic;

namespace Jalvaro.UI {
    /// <summary>
    /// A group sits in one page, and PanelPage then Panel lead to its panel.
    /// </summary>
    public interface IUIControlGroup {
        IUIPanelPage PanelPage { get; }
        string Id { get; }
        UILayout Layout { get; }
        bool IsLocked { get; }

        IEnumerable<IUIControlInfo> Controls { get; }
        IUIControlHost Focus { get; }
        IUIControlInfo this[IUIControl uiControl] { get; }

        IUIControlInfo Create(IUIComponentInfo uiComponentInfo);
        bool Destroy(IUIControlInfo uiControlInfo);
        void BringToTop(IUIControlHost uiControlHost);
    }
}
