using System.Windows;

namespace Jalvaro.UI {
    /// <summary>
    /// The native window services of the shell, registered in InstanceNotify by NativeUI.Initialize.
    /// </summary>
    public interface INativeUI {
        IStickyWindowManager StickyWindowManager { get; }
    }

    public interface IStickyWindowManager {
        /// <summary>
        /// Registers a window; the same window always gets the same sticky window.
        /// </summary>
        IStickyWindow Add(Window window);
    }

    /// <summary>
    /// A window that follows the mouse from StartMove to EndMove, snapping to screen edges and to
    /// other sticky windows while StickOnMove is set. Points are in screen pixels.
    /// </summary>
    public interface IStickyWindow {
        bool StickOnMove { get; set; }

        void StartMove(System.Drawing.Point point);
        void EndMove();
    }
}
