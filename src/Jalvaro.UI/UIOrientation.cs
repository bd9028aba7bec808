/*
 * Two layout directions, with Horizontal at zero and Vertical at one.
 */
namespace Jalvaro.UI {
    public enum UIOrientation {
        Horizontal,
        Vertical
    }
}
