using System;
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace Jalvaro.UI {
    /// <summary>
    /// Moves registered windows with the mouse and snaps their edges, within SnapDistance pixels, to
    /// the work area of their monitor and to the edges of the other registered windows beside them.
    /// All geometry is in screen pixels, as user32 gives it.
    /// </summary>
    public class StickyWindowManager : IStickyWindowManager {
        public static readonly StickyWindowManager Instance = new StickyWindowManager();

        private const int SnapDistance = 10;

        private readonly ConcurrentDictionary<Window, StickyWindow> windows = new ConcurrentDictionary<Window, StickyWindow>();

        private StickyWindowManager() {
        }

        public IStickyWindow Add(Window window) {
            var stickyWindow = new StickyWindow(this, window);
            windows[window] = stickyWindow;
            window.Closed += (sender, e) => windows.TryRemove(window, out stickyWindow);
            return stickyWindow;
        }

        /// <summary>
        /// Shifts rc so that the nearest edge within reach on each axis meets its target.
        /// </summary>
        private Native.User32.RECT Snap(StickyWindow moving, Native.User32.RECT rc) {
            int dx = SnapDistance + 1, dy = SnapDistance + 1;

            var monitor = new Native.User32.MONITORINFOEX();
            var center = new Native.User32.POINT(rc.Left + rc.Width / 2, rc.Top + rc.Height / 2);
            if (Native.User32.GetMonitorInfo(Native.User32.MonitorFromPoint(center, Native.User32.MONITOR_DEFAULTTONEAREST), monitor)) {
                Nearest(ref dx, monitor.rcWork.Left - rc.Left);
                Nearest(ref dx, monitor.rcWork.Right - rc.Right);
                Nearest(ref dy, monitor.rcWork.Top - rc.Top);
                Nearest(ref dy, monitor.rcWork.Bottom - rc.Bottom);
            }

            foreach (var other in windows.Values) {
                Native.User32.RECT o;
                if (other == moving || !other.IsVisible || !Native.User32.GetWindowRect(other.Handle, out o)) {
                    continue;
                }
                // Side by side while they overlap vertically, one above the other while they
                // overlap horizontally.
                if (rc.Top <= o.Bottom && o.Top <= rc.Bottom) {
                    Nearest(ref dx, o.Right - rc.Left);
                    Nearest(ref dx, o.Left - rc.Right);
                }
                if (rc.Left <= o.Right && o.Left <= rc.Right) {
                    Nearest(ref dy, o.Bottom - rc.Top);
                    Nearest(ref dy, o.Top - rc.Bottom);
                }
            }

            if (Math.Abs(dx) <= SnapDistance) {
                rc.Left += dx;
                rc.Right += dx;
            }
            if (Math.Abs(dy) <= SnapDistance) {
                rc.Top += dy;
                rc.Bottom += dy;
            }
            return rc;
        }

        private static void Nearest(ref int best, int distance) {
            if (Math.Abs(distance) < Math.Abs(best)) {
                best = distance;
            }
        }

        private class StickyWindow : IStickyWindow {
            private readonly StickyWindowManager manager;
            private readonly Window window;
            // the mouse position within the window when the move started
            private int offsetX, offsetY;
            private bool isMoving;

            public StickyWindow(StickyWindowManager manager, Window window) {
                this.manager = manager;
                this.window = window;
            }

            public bool StickOnMove { get; set; }

            internal IntPtr Handle => new WindowInteropHelper(window).Handle;

            internal bool IsVisible => window.IsVisible;

            public void StartMove(System.Drawing.Point point) {
                Native.User32.RECT rc;
                if (isMoving || !Native.User32.GetWindowRect(Handle, out rc)) {
                    return;
                }
                offsetX = point.X - rc.Left;
                offsetY = point.Y - rc.Top;
                isMoving = true;
                window.MouseMove += OnMouseMove;
                window.CaptureMouse();
            }

            public void EndMove() {
                if (isMoving) {
                    isMoving = false;
                    window.MouseMove -= OnMouseMove;
                    window.ReleaseMouseCapture();
                }
            }

            private void OnMouseMove(object sender, MouseEventArgs e) {
                // The move ends with the left button, even when the release was not seen.
                if (MouseButtonState.Pressed != e.LeftButton) {
                    EndMove();
                    return;
                }

                Native.User32.POINT mouse;
                Native.User32.RECT rc;
                Native.User32.GetCursorPos(out mouse);
                Native.User32.GetWindowRect(Handle, out rc);

                int width = rc.Width, height = rc.Height;
                rc.Left = mouse.X - offsetX;
                rc.Top = mouse.Y - offsetY;
                rc.Right = rc.Left + width;
                rc.Bottom = rc.Top + height;

                if (StickOnMove) {
                    rc = manager.Snap(this, rc);
                }
                Native.User32.SetWindowPos(Handle, IntPtr.Zero, rc.Left, rc.Top, 0, 0, Native.User32.SWP_NOSIZE | Native.User32.SWP_NOZORDER | Native.User32.SWP_NOACTIVATE);
            }
        }
    }
}
