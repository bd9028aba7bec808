namespace Jalvaro.UI {
    /// <summary>
    /// A page belongs to one panel, and groups reach their page through PanelPage.
    /// </summary>
    public interface IUIPanelPage {
        IUIPanel Panel { get; }
        string Id { get; }
    }
}
