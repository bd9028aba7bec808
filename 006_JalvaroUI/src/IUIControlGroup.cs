using System.Collections.Generic;

namespace Jalvaro.UI {
    /// <summary>
    /// A group sits in one page, and Page then Panel lead to its panel.
    /// </summary>
    public interface IUIControlGroup {
        IUIPanelPage Page { get; }
        string Id { get; }

        IEnumerable<IUIControlInfo> Controls { get; }
        IUIControlHost Focus { get; }
        IUIControlInfo this[IUIControl uiControl] { get; }

        IUIControlInfo Create(IUIComponentInfo uiComponentInfo);
        bool Destroy(IUIControlInfo uiControlInfo);
    }
}
