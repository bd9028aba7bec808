/*
 * The sides of a target where a window can be placed.
 */
namespace Jalvaro.UI {
    public enum UIPlacementMode {
        Left,
        Top,
        Right,
        Bottom
    }
}
