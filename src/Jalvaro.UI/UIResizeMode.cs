/*
 * Resize modes: NoResize is 0, CanResize is 2 and CanResizeWithGrip is 3, so 1 is not used.
 */
namespace Jalvaro.UI {
    public enum UIResizeMode {
        NoResize,
        CanResize = 2,
        CanResizeWithGrip = 3
    }
}
