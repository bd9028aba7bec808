namespace Jalvaro.UI {
    public interface IUIControlHost {
        event ContentSizeChanging ContentSizeChanging;

        IUIWindow ContextWindow { get; }
        ContentSize Width { get; }
        ContentSize Height { get; }
        bool NeedsAttention { get; set; }
        double Progress { get; set; }

        /// <summary>
        /// flags defaults to None, the only value WindowFlags defines.
        /// </summary>
        IUIWindow CreateWindow(WindowFlags flags = WindowFlags.None);
        IUIWindow CreateContextWindow();
        object Message(object data);
    }
}
