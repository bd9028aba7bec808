/*
 * Close behaviours: manual close, close when the mouse leaves, or stay open when focus is lost.
 */
namespace Jalvaro.UI {
    public enum UICloseMode {
        ManualClose,
        CloseOnMouseLeave,
        StayOpenOnLostFocus
    }
}
