/*
 * Panel change notifications covering visibility, layout, scale, lock state and dark mode.
 */
namespace Jalvaro.UI {
    public enum UIPanelEvent {
        VisibleChanging,
        IsVisible,
        LayoutChanged,
        ScaleChanged,
        IsLocked,
        DarkMode,
    }
}
