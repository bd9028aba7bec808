using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Native;

using UCTX = System.Windows.Input;

namespace Jalvaro.UI {
    /// <summary>
    /// Forwards keyboard and left-button input from a host control to the window in Hwnd. While
    /// Hwnd is zero, mouse events are dropped but key messages are still posted to the zero handle.
    /// </summary>
    public class RemoteWindowInput : IDisposable {
        private UserControl _ownwer;
        private DispatcherTimer _mouseTimer;
        private IntPtr _hwnd;

        public IntPtr Hwnd { get => _hwnd; set => _hwnd = value; }

        public RemoteWindowInput(UserControl userControl) {
            _mouseTimer = new DispatcherTimer();
            Hwnd = IntPtr.Zero;

            _ownwer = userControl;
            _ownwer.PreviewKeyDown += KeyDown;
            _ownwer.PreviewKeyUp += KeyUp;
            _ownwer.MouseLeftButtonDown += LeftButtonDown;
            _ownwer.MouseLeftButtonUp += LeftButtonUp;
            _ownwer.MouseMove += MouseMove;
            _ownwer.MouseLeave += MouseLeave;

            // Between MouseMove events, position is re-sent every 150 ms until the pointer leaves
            // the control.
            _mouseTimer.Interval = TimeSpan.FromMilliseconds(150);
            _mouseTimer.Tick += TimeTapped;
        }

        private void KeyDown(object i, UCTX::KeyEventArgs m) {
            // The WPF Key is turned into the Win32 virtual-key code that wParam carries.
            User32.PostMessage(Hwnd, 0x0100, (IntPtr)UCTX::KeyInterop.VirtualKeyFromKey(m.Key), (IntPtr)0);
        }

        private void KeyUp(object i, UCTX::KeyEventArgs m) {
            User32.PostMessage(Hwnd, 0x0101, (IntPtr)UCTX::KeyInterop.VirtualKeyFromKey(m.Key), (IntPtr)0);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void GetMousePoint(out Double x, out Double y) {
            x = y = 0;
            if (IntPtr.Zero != Hwnd) {
                Point pos = UCTX::Mouse.GetPosition(_ownwer);
                User32.RECT rect;

                Double wr, hr;

                User32.GetWindowRect(Hwnd, out rect);
                // The control shows the window scaled: for a 1600-wide window on an 800-wide control
                // x is doubled, for a 400-wide window it is halved.
                wr = rect.Width / _ownwer.ActualWidth;
                hr = rect.Height / _ownwer.ActualHeight;

                // Coordinates are cast to int by the callers, so fractions are truncated before
                // packing.
                x = pos.X * wr;
                y = pos.Y * hr;
            }
        }

        private void LeftButtonDown(object i, UCTX::MouseButtonEventArgs m) {
            if (IntPtr.Zero != Hwnd) {
                Double x, y;
                GetMousePoint(out x, out y);
                IntPtr m_param = (IntPtr)User32.MakeParam((int)x, (int)y);

                // The button message is posted, while the parent notification is sent
                // synchronously, so the notification may be handled before the button message.
                User32.PostMessage(Hwnd, 0x0201, IntPtr.Zero, m_param);
                User32.SendMessage(Hwnd, 0x0210, (IntPtr)0x0201, m_param);
            }
        }

        private void LeftButtonUp(object i, UCTX::MouseButtonEventArgs m) {
            if (IntPtr.Zero != Hwnd) {
                Double x, y;
                GetMousePoint(out x, out y);
                IntPtr m_param = (IntPtr)User32.MakeParam((int)x, (int)y);

                User32.PostMessage(Hwnd, 0x0202, IntPtr.Zero, m_param);
                User32.SendMessage(Hwnd, 0x0210, (IntPtr)0x0202, m_param);
            }
        }

        private void TimeTapped(object i, EventArgs m) {
            if (IntPtr.Zero != Hwnd) {
                Double x, y;
                GetMousePoint(out x, out y);
                IntPtr m_param = (IntPtr)User32.MakeParam((int)x, (int)y);

                User32.PostMessage(Hwnd, 0x0200, IntPtr.Zero, m_param);
            }
        }

        private void MouseMove(object i, UCTX::MouseEventArgs m) {
            // Sends one move at once, then lets the timer repeat it; Start on a running timer
            // leaves it running.
            TimeTapped(null, null);
            _mouseTimer.Start();
        }

        private void MouseLeave(object i, UCTX::MouseEventArgs m) {
            _mouseTimer.Stop();
        }

        /// <summary>
        /// Removes every handler added in the constructor and stops the timer; the owner control
        /// itself is left alone.
        /// </summary>
        public virtual void Dispose() {
            _ownwer.PreviewKeyDown -= KeyDown;
            _ownwer.PreviewKeyUp -= KeyUp;
            _ownwer.MouseLeftButtonDown -= LeftButtonDown;
            _ownwer.MouseLeftButtonUp -= LeftButtonUp;
            _ownwer.MouseMove -= MouseMove;
            _ownwer.MouseLeave -= MouseLeave;

            _mouseTimer.Tick -= TimeTapped;
            _mouseTimer.Stop();
        }
    }
}
