namespace Jalvaro.UI
{
    /// <summary>
    /// Handles an event submitted by a user interface window.
    /// </summary>
    /// <param name="window">The window submitting the event.</param>
    /// <param name="windowEvent">The event.</param>
    /// <param name="data">Event-specific arbitrary data.</param>
    public delegate void UIWindowDelegate(IUIWindow window, UIWindowEvent windowEvent, object data);
}
