/*
 * Read-only view of a panel: its id, global configuration, lock and move state, layout, scale and
 * dark mode.
 */
using Jalvaro;

namespace Jalvaro.UI {
    public interface IUIPanel {
        string Id { get; }
        IItemContainer GlobalConfiguration { get; }
        bool IsLocked { get; }
        bool IsMoving { get; }
        UILayout Layout { get; }
        double Scale { get; }
        bool DarkMode { get; }
    }
}
