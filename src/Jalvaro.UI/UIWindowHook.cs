/*
 * Hook cases raised for closing on mouse leave or on lost focus.
 */
namespace Jalvaro.UI {
    public enum UIWindowHook {
        CloseOnMouseLeave,
        CloseOnLostFocus
    }
}
