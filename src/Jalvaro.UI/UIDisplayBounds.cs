/*
 * Picks the bounds to use: the whole screen or only its working area.
 */
namespace Jalvaro.UI {
    public enum UIDisplayBounds {
        Screen,
        WorkingArea
    }
}
