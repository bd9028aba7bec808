namespace Jalvaro.UI {
    /// <summary>
    /// A page belongs to one panel, and groups reach their page through Page.
    /// </summary>
    public interface IUIPanelPage {
        IUIPanel Panel { get; }
        string Id { get; }
    }
}
