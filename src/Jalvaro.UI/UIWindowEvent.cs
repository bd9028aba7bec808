/*
 * Window lifecycle events, from initialized through content changes.
 */
namespace Jalvaro.UI {
    public enum UIWindowEvent {
        Initialized,
        Loaded,
        Closing,
        Closed,
        ContentChanged
    }
}
