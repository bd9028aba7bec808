/*
 * Kinds of button action: none, press, release or double click.
 */
namespace Jalvaro.UI {
    public enum UIMouseButtonEvent {
        None,
        MouseDown,
        MouseUp,
        DoubleClick
    }
}
