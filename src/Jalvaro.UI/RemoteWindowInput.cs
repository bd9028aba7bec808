/*
 * Forwards input that a WPF UserControl receives to a native window, identified by Hwnd, by
 * posting Win32 messages. Key presses carry the virtual-key code in wParam. Left-button clicks and
 * pointer positions are rescaled from control coordinates to the target window's size and packed
 * into lParam. While the pointer is over the control, a 150 ms DispatcherTimer keeps reposting the
 * position as a mouse move. Mouse events send nothing until Hwnd is set, and Dispose detaches
 * every handler and stops the timer.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Native;

using WpfInput = System.Windows.Input;

namespace Jalvaro.UI {
    public class RemoteWindowInput : IDisposable {
        private UserControl _owner;
        private DispatcherTimer _mouseTimer;
        private IntPtr _hwnd;

        /// <summary>
        /// Usually assigned after construction; while it is zero, mouse input is dropped but key
        /// handlers still post.
        /// </summary>
        public IntPtr Hwnd { get => _hwnd; set => _hwnd = value; }

        public RemoteWindowInput(UserControl userControl) {
            _mouseTimer = new DispatcherTimer();
            Hwnd = IntPtr.Zero;

            _owner = userControl;
            _owner.PreviewKeyDown += KeyDown;
            _owner.PreviewKeyUp += KeyUp;
            _owner.MouseLeftButtonDown += LeftButtonDown;
            _owner.MouseLeftButtonUp += LeftButtonUp;
            _owner.MouseMove += MouseMove;
            _owner.MouseLeave += MouseLeave;

            // Repeats the last pointer position about seven times a second, even when the pointer
            // stays still.
            _mouseTimer.Interval = TimeSpan.FromMilliseconds(150);
            _mouseTimer.Tick += MouseTimerTick;
        }

        private void KeyDown(object sender, WpfInput::KeyEventArgs e) {
            // The WPF Key is turned into the Win32 virtual-key code that wParam carries.
            User32.PostMessage(Hwnd, User32.WM_KEYDOWN, (IntPtr)WpfInput::KeyInterop.VirtualKeyFromKey(e.Key), (IntPtr)0);
        }

        /// <summary>
        /// Sends the key release with the same virtual-key wParam as KeyDown and a zero lParam.
        /// </summary>
        private void KeyUp(object sender, WpfInput::KeyEventArgs e) {
            User32.PostMessage(Hwnd, 0x0101, (IntPtr)WpfInput::KeyInterop.VirtualKeyFromKey(e.Key), (IntPtr)0);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void GetMousePoint(out Double x, out Double y) {
            x = y = 0;
            if (IntPtr.Zero != Hwnd) {
                Point pos = WpfInput::Mouse.GetPosition(_owner);
                User32.RECT rect;

                Double wr, hr;

                // The ratios use the target's outer window rectangle, so the whole window, frame
                // included, maps onto the control's area.
                User32.GetWindowRect(Hwnd, out rect);
                // The control shows the window scaled: for a 1600-wide window on an 800-wide control
                // x is doubled, for a 400-wide window it is halved.
                wr = rect.Width / _owner.ActualWidth;
                hr = rect.Height / _owner.ActualHeight;

                x = pos.X * wr;
                y = pos.Y * hr;
            }
        }

        private void LeftButtonDown(object sender, WpfInput::MouseButtonEventArgs e) {
            if (IntPtr.Zero != Hwnd) {
                Double x, y;
                GetMousePoint(out x, out y);
                // The int casts truncate, so a control position of 100.7 scaled by 2 gives 201.4
                // and is sent as 201.
                IntPtr lParam = (IntPtr)User32.MakeParam((int)x, (int)y);

                User32.PostMessage(Hwnd, User32.WM_LBUTTONDOWN, IntPtr.Zero, lParam);
                // After the click is queued, the same coordinates go out synchronously with the
                // button message id as wParam; SendMessage returns only once the target has
                // handled it.
                User32.SendMessage(Hwnd, 0x0210, (IntPtr)User32.WM_LBUTTONDOWN, lParam);
            }
        }

        private void LeftButtonUp(object sender, WpfInput::MouseButtonEventArgs e) {
            if (IntPtr.Zero != Hwnd) {
                Double x, y;
                GetMousePoint(out x, out y);
                IntPtr lParam = (IntPtr)User32.MakeParam((int)x, (int)y);

                User32.PostMessage(Hwnd, User32.WM_LBUTTONUP, IntPtr.Zero, lParam);
                // Mirrors LeftButtonDown, so the target sees the release both queued and as a
                // synchronous message.
                User32.SendMessage(Hwnd, 0x0210, (IntPtr)User32.WM_LBUTTONUP, lParam);
            }
        }

        /// <summary>
        /// Also called directly with null arguments from MouseMove, so it must not use sender or e.
        /// </summary>
        private void MouseTimerTick(object sender, EventArgs e) {
            if (IntPtr.Zero != Hwnd) {
                Double x, y;
                GetMousePoint(out x, out y);
                IntPtr lParam = (IntPtr)User32.MakeParam((int)x, (int)y);

                User32.PostMessage(Hwnd, User32.WM_MOUSEMOVE, IntPtr.Zero, lParam);
            }
        }

        private void MouseMove(object sender, WpfInput::MouseEventArgs e) {
            // The position is sent at once, then the timer keeps resending it until MouseLeave
            // stops it.
            MouseTimerTick(null, null);
            _mouseTimer.Start();
        }

        private void MouseLeave(object sender, WpfInput::MouseEventArgs e) {
            _mouseTimer.Stop();
        }

        /// <summary>
        /// Hwnd is left as it is, and the owner control is not released.
        /// </summary>
        public virtual void Dispose() {
            _owner.PreviewKeyDown -= KeyDown;
            _owner.PreviewKeyUp -= KeyUp;
            _owner.MouseLeftButtonDown -= LeftButtonDown;
            _owner.MouseLeftButtonUp -= LeftButtonUp;
            _owner.MouseMove -= MouseMove;
            _owner.MouseLeave -= MouseLeave;

            _mouseTimer.Tick -= MouseTimerTick;
            _mouseTimer.Stop();
        }
    }
}
