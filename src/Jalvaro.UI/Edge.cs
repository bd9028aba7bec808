/*
 * Names the four edges: left, top, right and bottom.
 */
namespace Jalvaro.UI {
    public enum Edge {
        Left,
        Top,
        Right,
        Bottom
    }
}
