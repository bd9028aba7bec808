/*
 * Size-to-content animation: none, size only, or size and position.
 */
namespace Jalvaro.UI {
    public enum UISizeToContentAnimation {
        None,
        Size,
        SizeAndPosition
    }
}
