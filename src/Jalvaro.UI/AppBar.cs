/*
 * Docks a WPF window to a screen edge as a shell application bar and keeps it there. Add creates
 * one instance per window handle, registers it with SHAppBarMessage (as an auto-hide bar when
 * asked and possible, else as a normal bar that receives shell notifications), computes its
 * rectangle from the monitor and the bar thickness, and hooks its window procedure. The hook snaps
 * attempted window moves back to the stored rectangle, turns mouse drags into edge moves or
 * resizes when the bar is unlocked, and drives show and hide through events that the host answers
 * with ShowHideCompleted. Edge, rcPosition, autoHideRegistered and the drag flags are state that
 * each of these paths reads and rewrites. A change of edge or size is committed by releasing the
 * old place, registering again and calling UpdatePos.
 */
using System;
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Converters;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Windows.Resources;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security;

namespace Jalvaro.UI
{
    /// <summary>
    /// Has only a private constructor, so instances come from Add; Remove detaches the hook and
    /// releases the shell registration.
    /// </summary>
    public class AppBar
    {
        /// <summary>
        /// Maps each window handle to its bar; Add uses GetOrAdd, so a second Add for the same
        /// handle returns the existing bar and its arguments are ignored.
        /// </summary>
        private static ConcurrentDictionary<IntPtr, AppBar> appBars = new ConcurrentDictionary<IntPtr, AppBar>();
        /// <summary>
        /// Message id given to the shell in ABM_NEW; WndProc treats messages with this id as shell
        /// notifications. All bars use the same id, each on its own window.
        /// </summary>
        private static uint callbackMessageId = 1025;


        /// <summary>
        /// Screen rectangle of the bar in pixels. ModifyRectPosition rebuilds it from the monitor,
        /// edge and thickness, and UpdatePos replaces it with the rectangle the shell accepts.
        /// </summary>
        private Native.User32.RECT rcPosition;



        /// <summary>
        /// Raised in begin and end pairs, MoveBegin and MoveEnd around an edge move, SizeBegin and
        /// SizeEnd around a resize or ChangeThickness; handlers run through InvokeExceptionSafe, so
        /// an exception in one does not stop the others.
        /// </summary>
        public event MoveSize SizeBegin, SizeEnd, MoveBegin, MoveEnd;
        public event ThicknessChanged ThicknessChanged;
        public event EdgeChanged EdgeChanged;
        /// <summary>
        /// Subscribing decides how auto-hide behaves: with no handler OnShowAppBar keeps the bar
        /// visible; with one, the host hides or shows the window and must call ShowHideCompleted
        /// afterwards.
        /// </summary>
        public event ShowAppBar ShowAppBar;
        public event MouseInClient MouseInClient;

        public HwndSource HwndSource { get; private set; }

        public Edge Edge { get; private set; }

        public UIOrientation Orientation
        {
            // Left and Right bars are vertical; Top, Bottom and any other value count as
            // horizontal.
            get => Edge is Edge.Left || Edge is Edge.Right ? UIOrientation.Vertical : UIOrientation.Horizontal;
        }


        public AllowedOrientation AllowedOrientation { get; private set; }


        

        private bool isLocked;

        public bool IsLocked
        {
            // Holding Control unlocks a locked bar for as long as it is pressed: the getter then
            // returns false, so drags and resizes can begin even though isLocked is true.
            get => isLocked && !(Keyboard.Modifiers == ModifierKeys.Control);
            set => isLocked = value;
        }

        /// <summary>
        /// Flags set by WndProc: isDragPending marks a press that may become an edge move, wasMoved
        /// records that leave tracking is armed, appBarIsShowing suspends snapping while the host
        /// shows or hides the window, and isHidden mirrors the last hide request.
        /// </summary>
        private bool isActive, isClick, isMouseOnWindow, appBarIsShowing, isDragPending, wasMoved, isHidden;
        /// <summary>
        /// Receives the border coordinate from ModifyCursorType when a resize starts.
        /// </summary>
        private double lastSize;

        /// <summary>
        /// Depth of the bar across its edge in pixels; the rectangle is always rebuilt from it, so
        /// the depth is restored after the shell trims the other sides.
        /// </summary>
        private int barThickness;
        private bool isResizing = false;
        /// <summary>
        /// True from StartMovingEdge to EndMovingEdge; together with isResizing it suspends
        /// snapping in WM_WINDOWPOSCHANGING and the mouse-in-client events.
        /// </summary>
        private bool move = false;
        private Edge fromEdge;
        /// <summary>
        /// Edge and rectangle saved when a move starts (only the rectangle when a resize starts),
        /// used to release the old place once the gesture ends.
        /// </summary>
        private Native.User32.RECT fromRectangle;


        private bool isVisible;

        public bool IsVisible {

            get => isVisible;

            private set => isVisible = value;
        }

        private bool autoHide;
        /// <summary>
        /// True only when the shell accepted the bar as auto-hide, or the taskbar already
        /// auto-hides at the same edge and corner; then ABM_NEW, ABM_QUERYPOS and shell
        /// notifications do not apply.
        /// </summary>
        private bool autoHideRegistered;
        private ZOrderLayer layer;

        public bool AutoHide {

            get => autoHide;

            // Setting always releases the current registration first, so even an unchanged value
            // re-registers and re-places the bar.
            set {
                Unregister();
                autoHide = value;
                Register();
                UpdatePos(false);
            }
        }

        public ZOrderLayer Layer {
            get => layer;

            set {
                // Only a changed value is applied; the window gets the new z-order at once and
                // later placements reuse it through the same Layer.
                if (value != layer) {

                    layer = value;
                    Native.User32.SetZOrder(HwndSource.Handle, layer);
                }
            }
        }


        /// <summary>
        /// allowedOrientation defaults to -1 with all bits set, so HasFlag passes for every flag
        /// and no edge is refused. A thickness of -1 takes the smaller side of the current window,
        /// e.g. 1920 by 40 gives 40; other values are rounded by Convert.ToInt32, which rounds
        /// halves to even.
        /// </summary>
        private AppBar(HwndSource hwndSource, Edge edge, bool autoHide = false, double thickness = -1, AllowedOrientation allowedOrientation = ((AllowedOrientation)(-1)))
        {
            // Starts locked; dragging then needs Control held or a later IsLocked = false.
            IsLocked = true;


            this.HwndSource = hwndSource;

            // The current window rectangle seeds rcPosition; its top-left corner picks the monitor
            // in each later placement.
            Native.User32.GetWindowRect(HwndSource.Handle, out rcPosition);

            if (-1 == thickness)
            {
                this.barThickness = Math.Min(rcPosition.Width, rcPosition.Height);
            }
            else
            {
                this.barThickness = Convert.ToInt32(thickness);
            }

            // Edge and AllowedOrientation must be set before AutoHide, because the AutoHide setter
            // registers and places the bar with them.
            this.Edge = edge;

            this.AllowedOrientation = allowedOrientation;

            // Goes through the setter: releases any old registration, registers, and moves the
            // window to its first place.
            AutoHide = autoHide;

            IsVisible = true;


            try
            {
                // Clears the mask bits from the window long at index -16 and writes the value
                // back; an exception is ignored and the window keeps its old value.
                var style = Native.User32.GetWindowLong(hwndSource.Handle, (-16));
                Native.User32.SetWindowLong(hwndSource.Handle, (-16), (int)(style & ~0x00CB0000L));
            }
            catch { }


            // Hooked last, so messages sent during the first registration and placement are not
            // seen by WndProc.
            hwndSource.AddHook(WndProc);

        }


        public static AppBar Add(HwndSource hwndSource, Edge edge, bool autoHide = false, double thickness = -1, AllowedOrientation allowedOrientation = ((AllowedOrientation)(-1)))
        {
            // Only a handle not yet stored runs the constructor.
            return appBars.GetOrAdd(hwndSource.Handle, _ => new AppBar(hwndSource, edge, autoHide, thickness, allowedOrientation));
        }


        public static void Remove(AppBar appBar)
        {
            // Looks the bar up by handle and replaces the argument with the stored instance; an
            // unknown handle, such as a second Remove of the same bar, does nothing.
            if (appBars.TryRemove(appBar.HwndSource.Handle, out appBar))
            {
                appBar.HwndSource.RemoveHook(appBar.WndProc);
                // Releases with ABM_REMOVE or by clearing auto-hide, depending on how the bar was
                // registered.
                appBar.Unregister();
            }
        }


        /// Invokes the events safely.
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void InvokeExceptionSafe(Delegate @event, params object[] parameters)
        {
            // Handlers are called one by one from the invocation list, each in its own try, so an
            // exception in one is swallowed and the rest still run. A null event has no list and
            // nothing is called.
            if (@event?.GetInvocationList() is Delegate[] events)
            {
                foreach (var d in events)
                {
                    try
                    {
                        if (0 == parameters.Length)
                        {
                            d.DynamicInvoke(new object[0]);
                        }
                        else
                        {
                            d.DynamicInvoke(parameters);
                        }
                    }
                    catch { }
                }
            }
        }


        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void OnMoveSize(MoveSize @event) => InvokeExceptionSafe(@event);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void OnThicknessChanged(double newThickness) => InvokeExceptionSafe(ThicknessChanged, newThickness);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void OnEdgeChanged(Edge newEdge) => InvokeExceptionSafe(EdgeChanged, newEdge);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void OnShowAppBar(bool show)
        {
            // A request for the current state is dropped, so a stream of mouse moves raises
            // ShowAppBar only on a change.
            if (show == IsVisible)
            {
                return;
            }

            // With no subscriber the bar cannot hide: IsVisible is forced to true and no
            // completion is awaited.
            if (ShowAppBar is null)
            {
                IsVisible = true;
                appBarIsShowing = false;
            }
            else
            {
                // With a subscriber the state flips at once and appBarIsShowing stays true until
                // the host calls ShowHideCompleted; meanwhile WM_WINDOWPOSCHANGING lets the host
                // move the window freely.
                IsVisible = show;
                appBarIsShowing = true;

                InvokeExceptionSafe(ShowAppBar, show);
            }

            // isHidden follows IsVisible; while it is true, client mouse moves neither show the
            // bar nor raise MouseInClient, and only a non-client move clears it.
            if (IsVisible)
            {
                isHidden = false;
            }
            else
            {
                isHidden = true;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void OnMouseInClient() => InvokeExceptionSafe(MouseInClient, isMouseOnWindow, isActive, isClick);




        /// <summary>
        /// Rounds the new thickness to whole pixels, moves the inner side of the rectangle while
        /// the side on the screen edge stays, and commits through UpdatePos(true), which raises
        /// ThicknessChanged between SizeBegin and SizeEnd. E.g. a Left bar with Left 0 and
        /// thickness 60 gets Right 60.
        /// </summary>
        public void ChangeThickness(double thickness)
        {
            // Compares the raw double with the stored int, so 40.2 against 40 counts as a change
            // and is stored as 40.
            if (thickness != barThickness)
            {
                barThickness = Convert.ToInt32(thickness);
                bool appBarChanged = false;

                if (UIOrientation.Vertical == Orientation)
                {
                    if (rcPosition.Left - rcPosition.Right != barThickness)
                    {
                        appBarChanged = true;

                        if (Edge is Edge.Left)
                        {
                            rcPosition.Right = rcPosition.Left + barThickness;
                        }
                        else if (Edge is Edge.Right)
                        {
                            rcPosition.Left = rcPosition.Right - barThickness;
                        }
                    }
                }
                else // UIOrientation.Horizontal
                {
                    if (rcPosition.Top - rcPosition.Bottom != barThickness)
                    {
                        appBarChanged = true;

                        if (Edge is Edge.Top)
                        {
                            rcPosition.Bottom = rcPosition.Top + barThickness;
                        }
                        else if (Edge is Edge.Bottom)
                        {
                            rcPosition.Top = rcPosition.Bottom - barThickness;
                        }
                    }
                }
                if (appBarChanged)
                {

                    // SizeBegin is raised before the window moves and SizeEnd after the shell has
                    // placed it.
                    OnMoveSize(SizeBegin);

                    UpdatePos(true);

                    OnMoveSize(SizeEnd);
                }
            }
        }



        /// <summary>
        /// Moves the bar to another edge as one programmatic drag: StartMovingEdge saves the old
        /// edge and rectangle, the edge is switched, and EndMovingEdge sees the difference,
        /// releases the old place, registers at the new edge and places the bar. A call with the
        /// current edge does nothing.
        /// </summary>
        public void ChangeEdge(Edge edge) 
        {
            if (edge != Edge) 
            {

                StartMovingEdge();
                

                Edge = edge;
                
                // rcPosition still holds the old rectangle here; the new one is computed inside
                // EndMovingEdge by UpdatePos.
                MoveToPosition();
                EndMovingEdge();
                
                // Raised after the bar is registered and placed at the new edge.
                OnEdgeChanged(Edge);
            }
        }


        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private Native.Shell.APPBARDATA getAppBarData()
        {
            var abd = new Native.Shell.APPBARDATA();

            // SHAppBarMessage needs cbSize set to the structure size; each message in this class
            // starts from this helper.
            abd.cbSize = Marshal.SizeOf(abd);
            abd.hWnd = HwndSource.Handle;

            return abd;
        }


        /// <summary>
        /// Registers with the shell and returns whether it accepted. An auto-hide request tries
        /// ABM_SETAUTOHIDEBAREX, then ABM_SETAUTOHIDEBAR, then accepts an auto-hidden taskbar at
        /// the same edge and corner; that last case sets autoHideRegistered yet returns false. If
        /// none succeeds, or auto-hide is off, the bar becomes a normal bar through ABM_NEW.
        /// </summary>
        private bool Register()
        {
            bool result = false;

            var abd = getAppBarData();

            abd.uEdge = (uint)Edge;

            // Reset first, so the rectangle below is computed through ABM_QUERYPOS the way a
            // normal bar's is.
            autoHideRegistered = false;

            if (autoHide)
            {
                // The rectangle is computed on the monitor holding the bar's top-left corner, or
                // on the primary one if no monitor holds it.
                ModifyRectPosition(Edge, Native.User32.MonitorFromPoint(new Native.User32.POINT(rcPosition.Left, rcPosition.Top), Native.User32.MONITOR_DEFAULTTOPRIMARY));

                abd.rc = rcPosition;
                // lParam 1 asks the shell to register the auto-hide bar; UnregisterAt sends 0 to
                // release it.
                abd.lParam = (IntPtr)Convert.ToInt32(true);

                result = autoHideRegistered = Convert.ToBoolean(Native.Shell.SHAppBarMessage(Native.Shell.ABM_SETAUTOHIDEBAREX, ref abd));

                if (!result)
                {
                    result = autoHideRegistered = Convert.ToBoolean(Native.Shell.SHAppBarMessage(Native.Shell.ABM_SETAUTOHIDEBAR, ref abd));
                }


                if (!autoHideRegistered) 
                {
                    // When the shell refuses, an auto-hidden taskbar at the same edge and top-left
                    // corner still lets the bar act as auto-hide without a registration.
                    autoHideRegistered = IsTaskbarHiddenAndSameLocation(abd);
                }
            }

            // autoHideRegistered decides the whole path: true means the bar lives as an auto-hide
            // bar and gets no ABM_NEW, no ABM_QUERYPOS and no position notifications.
            if (!autoHideRegistered) 
            {
                // A normal bar gets notifications as messages with callbackMessageId, handled at
                // the top of WndProc.
                abd.uCallbackMessage = callbackMessageId;
                abd.lParam = IntPtr.Zero;

                result = Convert.ToBoolean(Native.Shell.SHAppBarMessage(Native.Shell.ABM_NEW, ref abd));

                abd.uCallbackMessage = 0;
            }
            return result;
        }

        /// <summary>
        /// Releases at the current edge and rectangle, so it must run before Edge or rcPosition
        /// change; otherwise UnregisterAt must be given the old values.
        /// </summary>
        private void Unregister() => UnregisterAt(Edge, rcPosition, autoHideRegistered);

        /// <summary>
        /// True when the taskbar is set to auto-hide and sits on abd's edge with the same left and
        /// top; right and bottom are not compared. abd is a struct copy, so the ABM_GETSTATE call
        /// does not change the caller's data.
        /// </summary>
        public bool IsTaskbarHiddenAndSameLocation(Native.Shell.APPBARDATA abd)
        {
            bool result = false;

            Native.Shell.APPBARDATA abd_data = new Native.Shell.APPBARDATA();

            abd_data.cbSize = Marshal.SizeOf(abd_data);

            // Only the ABS_AUTOHIDE bit of the returned state is used.
            uint state = Native.Shell.SHAppBarMessage(Native.Shell.ABM_GETSTATE, ref abd);
            if ((state & Native.Shell.ABS_AUTOHIDE) != 0)
            {
                Native.Shell.SHAppBarMessage(Native.Shell.ABM_GETTASKBARPOS, ref abd_data);
                if (
                    (abd_data.uEdge == abd.uEdge) &&
                    (abd_data.rc.Left == abd.rc.Left) &&
                    (abd_data.rc.Top == abd.rc.Top)
                   )
                {
                    result = true;
                }
            }

            return result;
        }


        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void UnregisterAt(Edge edge, Native.User32.RECT rcPosition, bool autoHideBar)
        {
            var abd = getAppBarData();
            abd.rc = rcPosition;
            abd.uEdge = (uint)edge;

            if (autoHideBar)
            {
                abd.lParam = (IntPtr)Convert.ToInt32(false);

                Native.Shell.SHAppBarMessage(Native.Shell.ABM_SETAUTOHIDEBAREX, ref abd);
            }
            else
            {

                Native.Shell.SHAppBarMessage(Native.Shell.ABM_REMOVE, ref abd);
            }
        }

        /// <summary>
        /// Recomputes the rectangle, moves the window and commits the place with ABM_SETPOS.
        /// resize true takes the path that also raises ThicknessChanged.
        /// </summary>
        private void UpdatePos(bool resize = false)
        {

            // First rebuilds rcPosition on the monitor under its top-left corner; for a normal bar
            // this already includes the shell's ABM_QUERYPOS answer.
            ModifyRectPosition(this.Edge, Native.User32.MonitorFromPoint(new Native.User32.POINT(rcPosition.Left, rcPosition.Top), Native.User32.MONITOR_DEFAULTTOPRIMARY));


            if (resize)
            {
                // The window is moved twice, before and after ABM_SETPOS; ThicknessChanged reports
                // the size from this first move.
                ResizeAppBar();
            }
            else
            {
                MoveToPosition();
            }

            var abd = getAppBarData();

            abd.uEdge = (uint)Edge;

            abd.rc = rcPosition;


            Native.Shell.SHAppBarMessage(Native.Shell.ABM_SETPOS, ref abd);

            // ABM_SETPOS can shrink or shift the rectangle to avoid other bars; the shell's answer
            // becomes the stored position and the window is moved to it.
            rcPosition = abd.rc;
            MoveToPosition();

        }

        /// <summary>
        /// Rebuilds rcPosition for abEdge on the given monitor and makes abEdge the current Edge.
        /// The bar spans the whole monitor side, not the work area, and is barThickness deep; e.g.
        /// a 1920 by 1080 monitor at 0,0 with thickness 40 on Bottom gives Left 0, Top 1040, Right
        /// 1920, Bottom 1080. A normal bar then lets the shell adjust it with ABM_QUERYPOS.
        /// </summary>
        private void ModifyRectPosition(Edge abEdge, IntPtr monitor)
        {

            // An edge whose orientation is not allowed leaves rcPosition and Edge unchanged: Left
            // and Right need the Horizontal flag, Top and Bottom the Vertical flag.
            if (!AllowedOrientation.HasFlag(AllowedOrientation.Horizontal) && (abEdge is Edge.Left || abEdge is Edge.Right) || !AllowedOrientation.HasFlag(AllowedOrientation.Vertical) && (abEdge is Edge.Top || abEdge is Edge.Bottom))
            {
                return;
            }


            var monInfo = new Native.User32.MONITORINFOEX();

            Native.User32.GetMonitorInfo(monitor, monInfo);

            if (abEdge is Edge.Left || abEdge is Edge.Right)
            {
                rcPosition.Top = monInfo.rcMonitor.Top;
                rcPosition.Bottom = monInfo.rcMonitor.Bottom;
                if (abEdge is Edge.Left)
                {
                    rcPosition.Left = monInfo.rcMonitor.Left;
                    rcPosition.Right = rcPosition.Left + barThickness;
                }
                else
                {
                    rcPosition.Right = monInfo.rcMonitor.Right;
                    rcPosition.Left = rcPosition.Right - barThickness;
                }
            }
            else
            {
                rcPosition.Left = monInfo.rcMonitor.Left;
                rcPosition.Right = monInfo.rcMonitor.Right;
                if (abEdge is Edge.Top)
                {
                    rcPosition.Top = monInfo.rcMonitor.Top;
                    rcPosition.Bottom = rcPosition.Top + barThickness;
                }
                else
                {
                    rcPosition.Bottom = monInfo.rcMonitor.Bottom;
                    rcPosition.Top = rcPosition.Bottom - barThickness;
                }
            }
            
            if (!autoHideRegistered)
            {
                var abd = getAppBarData();

                abd.uEdge = (uint)abEdge;
                abd.rc = rcPosition;

                // The shell may move sides away from other bars, e.g. a 40-pixel taskbar already
                // on the bottom makes it return Bottom 1040.
                Native.Shell.SHAppBarMessage(Native.Shell.ABM_QUERYPOS, ref abd);
                rcPosition = abd.rc;
                // ABM_QUERYPOS can also change the depth, so the side the shell returned on the
                // screen edge is kept and the inner side is set barThickness away; the example
                // becomes Top 1000, Bottom 1040.
                switch (abEdge)
                {
                    case Edge.Left:
                        rcPosition.Right = rcPosition.Left + barThickness;
                        break;
                    case Edge.Right:
                        rcPosition.Left = rcPosition.Right - barThickness;
                        break;
                    case Edge.Top:
                        rcPosition.Bottom = rcPosition.Top + barThickness;
                        break;
                    case Edge.Bottom:
                        rcPosition.Top = rcPosition.Bottom - barThickness;
                        break;
                }
            }

            // Assigning Edge here is how ModifyMovingEdge commits a new edge during a drag.
            Edge = abEdge;
        }


        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void ResizeAppBar()
        {
            // Same z-order choice as MoveToPosition: AlwaysOnTop maps to topmost, AlwaysOnBottom
            // to the bottom, any other layer to not topmost.
            var zOrder = Native.User32.HWND_NOTOPMOST;
            switch (Layer)
            {
                case ZOrderLayer.AlwaysOnTop:
                    {
                        zOrder = Native.User32.HWND_TOPMOST;
                        break;
                    }
                case ZOrderLayer.AlwaysOnBottom:
                    {
                        zOrder = Native.User32.HWND_BOTTOM;
                        break;
                    }
            }

            Native.User32.SetWindowPos(HwndSource.Handle, zOrder, rcPosition.Left, rcPosition.Top, rcPosition.Width, rcPosition.Height, Native.User32.SWP_NOACTIVATE);
            if (Orientation is UIOrientation.Vertical)
            {
                // Reports the size across the edge: width for a vertical bar, height for a
                // horizontal one.
                OnThicknessChanged(rcPosition.Width);
            }
            else
            {
                OnThicknessChanged(rcPosition.Height);
            }
        }
        /// <summary>
        /// Moves the window to rcPosition with the Layer z-order; no event is raised.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void MoveToPosition()
        {
            var zOrder = Native.User32.HWND_NOTOPMOST;
            switch (Layer)
            {
                case ZOrderLayer.AlwaysOnTop:
                    {
                        zOrder = Native.User32.HWND_TOPMOST;
                        break;
                    }
                case ZOrderLayer.AlwaysOnBottom:
                    {
                        zOrder = Native.User32.HWND_BOTTOM;
                        break;
                    }
            }
            // SWP_NOACTIVATE keeps a placement from activating the bar, which would otherwise send
            // WM_ACTIVATE through WndProc.
            Native.User32.SetWindowPos(HwndSource.Handle, zOrder, rcPosition.Left, rcPosition.Top, rcPosition.Width, rcPosition.Height, Native.User32.SWP_NOACTIVATE);
        }

        /// <summary>
        /// The host calls this when its show or hide has finished; until then WM_WINDOWPOSCHANGING
        /// does not snap the window back, so the host can move it.
        /// </summary>
        public void ShowHideCompleted()
        {
            appBarIsShowing = false ;
        }


        /// <summary>
        /// Checks the cursor against the live window rectangle, edges included. Outside a move or
        /// resize it raises MouseInClient, and an auto-hide bar that is neither hovered nor active
        /// asks to hide.
        /// </summary>
        private void UpdateMouseStatus()
        {
            isMouseOnWindow = false;

            Native.User32.POINT p;
            Native.User32.GetCursorPos(out p);

            Native.User32.RECT barRect;
            Native.User32.GetWindowRect(HwndSource.Handle, out barRect);

            if (p.X >= barRect.Left && p.X <= barRect.Right && p.Y >= barRect.Top && p.Y <= barRect.Bottom)
            {
                isMouseOnWindow = true;
            }
            if (!move && !isResizing) 
            {
                OnMouseInClient();

                if (autoHideRegistered && !isMouseOnWindow && !isActive)
                {
                    OnShowAppBar(false);
                }
            }
        }


        /// <summary>
        /// Handles shell notifications and window messages. Unless a case sets isHandled, WPF still
        /// runs its own and the default handling afterwards, and the returned value is not used.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msgType, IntPtr wParam, IntPtr lParam, ref bool isHandled)
        {
            if (msgType == callbackMessageId)
            {
                switch (wParam.ToInt32())
                {
                    case Native.Shell.ABN_POSCHANGED:
                                        
                        // A bar that asked for auto-hide but registered through ABM_NEW checks on
                        // each position change whether the taskbar now auto-hides in its place; if
                        // so it drops the normal registration and registers again, which then
                        // takes the auto-hide path.
                        if (AutoHide && !autoHideRegistered)
                        {
                            var abd = getAppBarData();
                            
                            abd.uEdge = (uint)Edge;
                            ModifyRectPosition(this.Edge, Native.User32.MonitorFromPoint(new Native.User32.POINT(rcPosition.Left, rcPosition.Top), Native.User32.MONITOR_DEFAULTTOPRIMARY));

                            abd.rc = rcPosition;
                            
                            if(IsTaskbarHiddenAndSameLocation(abd))
                            {
                                // autoHideRegistered is false here, so this sends ABM_REMOVE.
                                UnregisterAt(Edge, rcPosition, autoHideRegistered);

                                Register();
                            }
                        }
                        // Each position change re-places the bar, since other bars may have taken
                        // or freed space.
                        UpdatePos();

                        break;
                    case Native.Shell.ABN_WINDOWARRANGE:
                        // Nonzero lParam hides the bar window and zero shows it again.
                        if (lParam != IntPtr.Zero)
                        {
                            Native.User32.ShowWindow(hwnd, Native.User32.SW_HIDE);
                        }
                        else
                        { 
                            Native.User32.ShowWindow(hwnd, Native.User32.SW_SHOW);
                        }
                        break;
                }
            }
            else
            {
                switch (msgType)
                {
                    case Native.User32.WM_ACTIVATE:

                        isClick = false;

                        // The low word of wParam holds the activation state.
                        if (Native.User32.LoWord(wParam.ToInt32()) is Native.User32.WA_INACTIVE)
                        {
                            isActive = false;
                            // Losing activation re-checks the cursor, which can hide an auto-hide
                            // bar.
                            UpdateMouseStatus();
                        }
                        else
                        
                        {
                            isActive = true;

                            if (Native.User32.WA_CLICKACTIVE == Native.User32.LoWord(wParam.ToInt32()))
                            { 
                                isClick = true;
                            }

                            OnMouseInClient();


                            // The requested AutoHide decides here, not the registration: a normal
                            // bar tells the shell it was activated, an auto-hide one asks to be
                            // shown.
                            if (!AutoHide)
                            {
                                var abd = getAppBarData();

                                Native.Shell.SHAppBarMessage(Native.Shell.ABM_ACTIVATE, ref abd);
                            }
                            else
                            {
                                OnShowAppBar(true);
                            }
                        }

                        break;

                    case Native.User32.WM_WINDOWPOSCHANGING:

                        // Outside a drag, a resize or a pending show or hide, any proposed
                        // position or size is replaced by the freshly computed rectangle, so the
                        // bar snaps back to its place.
                        if (!move && !isResizing && !appBarIsShowing)
                        {
                            Native.User32.WindowPos wndPos = (Native.User32.WindowPos)Marshal.PtrToStructure(lParam, typeof(Native.User32.WindowPos));

                        
                            ModifyRectPosition(this.Edge, Native.User32.MonitorFromPoint(new Native.User32.POINT(rcPosition.Left, rcPosition.Top), Native.User32.MONITOR_DEFAULTTOPRIMARY));

                        
                            wndPos.x = rcPosition.Left;
                            wndPos.y = rcPosition.Top;
                            wndPos.cx = rcPosition.Width;
                            wndPos.cy = rcPosition.Height;

                        
                            if (ZOrderLayer.AlwaysOnBottom == Layer)
                            {
                                wndPos.hwndInsertAfter = Native.User32.HWND_BOTTOM;
                                // Clearing SWP_NOZORDER makes the system apply hwndInsertAfter.
                                wndPos.flags &= (~Native.User32.SWP_NOZORDER);
                            }

                            // Writes the edited structure back into the message; false skips
                            // freeing the old contents.
                            Marshal.StructureToPtr(wndPos, lParam, false);
                        }
                        break;

                    case Native.User32.WM_SYSCOMMAND:

                        // The low four bits of the command are masked off before comparing.
                        int sysCommand = wParam.ToInt32() & 0xFFF0;

                        switch (sysCommand)
                        {
                            case Native.User32.SC_SIZE:
                            case Native.User32.SC_MOVE:
                            case Native.User32.SC_MINIMIZE:
                            case Native.User32.SC_MAXIMIZE:
                                {
                                    // Marking these handled skips default processing, so the
                                    // system menu and keyboard cannot size, move, minimize or
                                    // maximize the bar.
                                    isHandled = true;
                                    break;
                                }

                            default: break;
                        }
                        break;

                    case Native.User32.WM_NCLBUTTONDOWN:

                        // A non-client press on an unlocked bar starts a resize when it hits the
                        // inner border, otherwise an edge move; both capture the mouse.
                        if (!IsLocked)
                        {
                            isDragPending = true;

                            int nonClientHit = wParam.ToInt32();
                            int resizeCursor;

                            // lastSize receives the border coordinate; the cursor id is not used
                            // here.
                            if (ModifyCursorType(nonClientHit, out resizeCursor, out lastSize))
                            {
                                StartResize();
                            }
                            else
                            {
                                StartMovingEdge();
                            }
                        }
                        break;
                    
                    case Native.User32.WM_CANCELMODE:
                    case Native.User32.WM_NCLBUTTONUP:
                    case Native.User32.WM_CAPTURECHANGED:

                        isDragPending = false;

                        // Release, cancel or loss of capture ends whichever gesture is running.
                        // EndMovingEdge clears move before releasing capture, so the
                        // WM_CAPTURECHANGED that follows finds no move to end.
                        if (move)
                        {
                            EndMovingEdge();
                        }

                        if (isResizing)
                        {
                            EndResize();
                        }
                        break;

                    case Native.User32.WM_LBUTTONDOWN:

                       
                        if (!IsLocked)
                        {


                            // lParam packs client coordinates, x in the low word and y in the high
                            // word.
                            int xy = lParam.ToInt32();
                            var pos = new Native.User32.POINT(Native.User32.LoWord(xy), Native.User32.HiWord(xy));



                            // Only a press on the bar window itself, not on a visible, enabled
                            // child window, is considered for dragging.
                            var windowUnderMouse = Native.User32.ChildWindowFromPointEx(HwndSource.Handle, pos, Native.User32.WindowFromDCFlags.CWP_SKIPINVISIBLE | Native.User32.WindowFromDCFlags.CWP_SKIPDISABLED | Native.User32.WindowFromDCFlags.CWP_SKIPTRANSPARENT);

                            // isDragPending marks the press as a drag start; the next mouse move
                            // then begins moving the edge.
                            if (windowUnderMouse == HwndSource.Handle)
                            {
                                isDragPending = true;

                                // With Control held the press is always a drag start.
                                if (Keyboard.Modifiers == ModifierKeys.Control) break;

                                var hitTest = System.Windows.Media.VisualTreeHelper.HitTest(HwndSource.RootVisual, new System.Windows.Point(pos.X, pos.Y));

                                // A press on plain background (or where nothing is hit), disabled
                                // or read-only input, transparent controls or passive elements such
                                // as panels, shapes, text and images may drag the bar. Other
                                // elements keep the click.
                                if (null != hitTest && HwndSource.RootVisual != hitTest.VisualHit)
                                {
                                    isDragPending = false;

                                    // VisualHit is the deepest visual under the point, so text or
                                    // an image inside another control's template is judged by its
                                    // own type.
                                    var tagType = hitTest.VisualHit.GetType();

                                    if (hitTest.VisualHit is UIElement uiElement)
                                    {
                                        if (!uiElement.IsEnabled || (tagType.IsSubclassOf(typeof(TextBoxBase)) && ((TextBoxBase)uiElement).IsReadOnly))
                                        {
                                            isDragPending = true;
                                        }
                                        else if (uiElement is Control control && Brushes.Transparent == control.Background)
                                        {
                                            isDragPending = true;
                                        }
                                    }

                                    if
                                        (
                                            isDragPending ||
                                            tagType.IsEquivalentTo(typeof(Panel)) ||
                                            (tagType.IsSubclassOf(typeof(Panel))) ||
                                            (tagType.IsEquivalentTo(typeof(System.Windows.Shapes.Rectangle))) ||
                                            (tagType.IsSubclassOf(typeof(System.Windows.Shapes.Rectangle))) ||
                                            (tagType.IsEquivalentTo(typeof(Canvas))) ||
                                            (tagType.IsSubclassOf(typeof(Canvas))) ||
                                            (tagType.IsEquivalentTo(typeof(TextBlock))) ||
                                            (tagType.IsSubclassOf(typeof(TextBlock))) ||
                                            (tagType.IsEquivalentTo(typeof(System.Windows.Controls.Label))) ||
                                            (tagType.IsSubclassOf(typeof(System.Windows.Controls.Label))) ||
                                            (tagType.IsEquivalentTo(typeof(ScrollViewer))) ||
                                            (tagType.IsSubclassOf(typeof(ScrollViewer))) ||
                                            (tagType.IsEquivalentTo(typeof(System.Windows.Controls.Image))) ||
                                            (tagType.IsSubclassOf(typeof(System.Windows.Controls.Image)))
                                        )
                                    {
                                        isDragPending = true;
                                    }
                                }
                            }
                        }
                        break;

                    case Native.User32.WM_LBUTTONUP:

                        // Releasing the button ends a move; a resize ends through WM_NCLBUTTONUP
                        // or WM_CAPTURECHANGED.
                        if (move)
                        {
                            isDragPending = false;

                            EndMovingEdge();
                        }
                        break;

                    case Native.User32.WM_SETCURSOR:

                        int cursorHit = Native.User32.LoWord(lParam.ToInt32());

                        // Only border hit codes from HTLEFT to HTBOTTOMRIGHT are handled; other
                        // areas keep the default cursor handling.
                        if (cursorHit < Native.User32.HTLEFT || cursorHit > Native.User32.HTBOTTOMRIGHT) break;

                        // On an unlocked bar the inner border is left unhandled, so default
                        // processing shows the resize cursor; each other border, and all borders
                        // of a locked bar, is marked handled with result 1 and keeps the current
                        // cursor.
                        if (!IsLocked)
                        {
                            switch (Edge)
                            {
                                case Edge.Left:
                                    if (Native.User32.HTRIGHT == cursorHit) return IntPtr.Zero;
                                    break;
                                case Edge.Top:
                                    if (Native.User32.HTBOTTOM == cursorHit) return IntPtr.Zero;
                                    break;
                                case Edge.Right:
                                    if (Native.User32.HTLEFT == cursorHit) return IntPtr.Zero;
                                    break;
                                case Edge.Bottom:
                                    if (Native.User32.HTTOP == cursorHit) return IntPtr.Zero;
                                    break;
                            }
                        }

                        isHandled = true;
                        return new IntPtr(1);
                   
                    case Native.User32.WM_NCMOUSEMOVE:
                    case Native.User32.WM_MOUSEMOVE:

                        if (Native.User32.WM_NCMOUSEMOVE == msgType)
                        {
                            isHidden = false;

                            if (!IsLocked)
                            {
                                int cursorType = 0;

                                // wParam of a non-client move holds the hit code; only the inner
                                // border yields a cursor.
                                if (ModifyCursorType(wParam.ToInt32(), out cursorType, out double resizeHandler))
                                {
                                    var cursor = Native.User32.LoadCursor(IntPtr.Zero, cursorType);
                                    Native.User32.SetCursor(cursor);

                                    if (isResizing)
                                    {
                                        ModifyResizeHandler(new Native.User32.POINT((short)Native.User32.LoWord(lParam.ToInt32()), (short)Native.User32.HiWord(lParam.ToInt32())));
                                    }
                                }
                            }
                        }

                        // TrackMouseEvent runs once per entry. wasMoved is reset on a leave
                        // message, so the next move re-arms leave tracking. A client move tracks
                        // the client leave, a non-client move the non-client leave.
                        if (!wasMoved)
                        {
                            var tme = new Native.User32.TRACKMOUSEEVENT();
                            tme.cbSize = Marshal.SizeOf(typeof(Native.User32.TRACKMOUSEEVENT));
                            tme.dwFlags = Native.User32.WM_NCMOUSEMOVE == msgType ? Native.User32.TME_LEAVE | Native.User32.TME_NONCLIENT : Native.User32.TME_LEAVE;
                            tme.hWnd = hwnd;
                            Native.User32.TrackMouseEvent(ref tme);
                            wasMoved = true;
                        }

                        // A pending press turns into a move on the first mouse move;
                        // StartMovingEdge does nothing if already moving, and each later move
                        // re-checks the nearest edge.
                        if (!IsLocked && !isResizing && isDragPending)
                        {
                            StartMovingEdge();

                            if (move)
                            {
                                ModifyMovingEdge(new Native.User32.POINT((short)Native.User32.LoWord(lParam.ToInt32()), (short)Native.User32.HiWord(lParam.ToInt32())));
                            }
                        }

                        isMouseOnWindow = true;

                        // isHidden stays true after a hide until a non-client move, so a client
                        // move alone does not re-show an auto-hide bar.
                        if (!move && !isResizing && !isHidden)
                        {
                            OnMouseInClient();


                            if (autoHideRegistered)
                            {
                                OnShowAppBar(true);
                            }
                        }

                        break;

                    case Native.User32.WM_NCMOUSELEAVE:
                    case Native.User32.WM_MOUSELEAVE:

                        wasMoved = false;

                        // An active bar stays shown; otherwise the cursor is re-checked and an
                        // auto-hide bar may hide.
                        if (!isActive)
                        {
                            UpdateMouseStatus();
                        }
                        break;

                    case Native.User32.WM_DWMCOMPOSITIONCHANGED:

                        // Blur behind is applied again whenever desktop composition changes.
                        Native.DWM.BlurBehind(HwndSource.Handle, true);
                        break;
                }
            }

            return IntPtr.Zero;
        }


        /// <summary>
        /// Returns true only for the border on the inner side of the bar, with the matching size
        /// cursor and that border's screen coordinate. E.g. a Right bar with HTLEFT gives
        /// IDC_SIZEWE and rcPosition.Left; HTRIGHT on the same bar matches a case but leaves the
        /// cursor 0, so the result is false.
        /// </summary>
        private bool ModifyCursorType(int wParam, out int cursorIDType, out double resizeHandleDistance)
        {
            cursorIDType = 0;
            resizeHandleDistance = 0;
            switch (wParam)
            {
                case Native.User32.HTLEFT:
                    if (Edge.Right == Edge)
                    {
                        cursorIDType = Native.User32.IDC_SIZEWE;
                        resizeHandleDistance = rcPosition.Left;
                    }
                    break;

                case Native.User32.HTTOP:
                    if (Edge.Bottom == Edge)
                    {
                        cursorIDType = Native.User32.IDC_SIZENS;
                        resizeHandleDistance = rcPosition.Top;
                    }
                    break;

                case Native.User32.HTRIGHT:
                    if (Edge.Left == Edge)
                    {
                        cursorIDType = Native.User32.IDC_SIZEWE;
                        resizeHandleDistance = rcPosition.Right;
                    }
                    break;

                case Native.User32.HTBOTTOM:
                    if (Edge.Top == Edge)
                    {
                        cursorIDType = Native.User32.IDC_SIZENS;
                        resizeHandleDistance = rcPosition.Bottom;
                    }
                    break;
                default:
                    return false;
            }

            if(0 == cursorIDType)
            {
                return false;
            }

            return true;


        }


        /// <summary>
        /// Starts a move once: saves edge and rectangle, captures the mouse so moves outside the
        /// bar still arrive, and raises MoveBegin. Calls during a move do nothing.
        /// </summary>
        private void StartMovingEdge()
        {

            if (!move)
            {
                move = true;
                fromEdge = Edge;
                fromRectangle = rcPosition;
                Native.User32.SetCapture(HwndSource.Handle);

                OnMoveSize(MoveBegin);
            }
        }
        /// <summary>
        /// Ends a move once. The registration changes only if the edge changed: the old place is
        /// released, the bar registers at the new edge and is placed, and WM_EXITSIZEMOVE is sent
        /// to the window. MoveEnd is raised either way.
        /// </summary>
        private void EndMovingEdge()
        {

            if (move)
            {
                move = false;
                Native.User32.ReleaseCapture();
                if (fromEdge != Edge)
                {
                    UnregisterAt(fromEdge, fromRectangle, autoHideRegistered);
                    Register();
                    UpdatePos(false);
                    Native.User32.SendMessage(HwndSource.Handle, Native.User32.WM_EXITSIZEMOVE, IntPtr.Zero, IntPtr.Zero);
                }
                OnMoveSize(MoveEnd);
            }
        }


        /// <summary>
        /// Starts a resize once, saving only the rectangle and capturing the mouse, then raises
        /// SizeBegin.
        /// </summary>
        private void StartResize()
        {
            if (!isResizing)
            {
                isResizing = true;
                fromRectangle = rcPosition;
                Native.User32.SetCapture(HwndSource.Handle);

                OnMoveSize(SizeBegin);
            }
        }
        /// <summary>
        /// Ends a resize by releasing capture, re-registering from the saved place and committing
        /// with UpdatePos(true), which raises ThicknessChanged before SizeEnd.
        /// </summary>
        private void EndResize()
        {
            if (isResizing)
            {
                Native.User32.ReleaseCapture();
                isResizing = false;
                UnregisterAt(fromEdge, fromRectangle, autoHideRegistered);
                Register();
                UpdatePos(true);
                Native.User32.SendMessage(HwndSource.Handle, Native.User32.WM_EXITSIZEMOVE, IntPtr.Zero, IntPtr.Zero);
                OnMoveSize(SizeEnd);
            }
        }


        private void ModifyResizeHandler(Native.User32.POINT point)
        { 
        
        }

        /// <summary>
        /// During a drag, picks the screen edge nearest the pointer and moves the bar there at
        /// once; registration waits for EndMovingEdge. Nothing changes while the pointer is inside
        /// the bar or when the monitor info cannot be read.
        /// </summary>
        private void ModifyMovingEdge(Native.User32.POINT point)
        {
            var currentEdge = Edge;

            // Converted to screen coordinates to compare with rcPosition and the monitor bounds.
            Native.User32.ClientToScreen(HwndSource.Handle, ref point);

            if (!rcPosition.IsInside(point))
            {
                // The nearest monitor is used, so dragging onto another display docks the bar
                // there.
                var hMon = Native.User32.MonitorFromPoint(point, Native.User32.MONITOR_DEFAULTTONEAREST);
                Native.User32.MONITORINFOEX monInfo = new Native.User32.MONITORINFOEX();

                int dx;

                if (Native.User32.GetMonitorInfo(hMon, monInfo))
                {
                    // Picks the nearer horizontal side first; a vertical side wins only if
                    // strictly closer. E.g. monitor 0,0 to 1920,1080 with the pointer at 300,1000:
                    // Left at distance 300, but the bottom at 80 is closer, so Bottom. Equal side
                    // distances go to Right, and a vertical tie with dx keeps the horizontal pick.
                    if (Math.Abs(point.X - monInfo.rcMonitor.Left) < Math.Abs(monInfo.rcMonitor.Right - point.X))
                    {
                        currentEdge = Edge.Left; 
                        dx = Math.Abs(point.X - monInfo.rcMonitor.Left);
                    }
                    else
                    {
                        currentEdge = Edge.Right;
                        dx = Math.Abs(monInfo.rcMonitor.Right - point.X);
                    }

                    if (Math.Abs(point.Y - monInfo.rcMonitor.Top) < Math.Abs(monInfo.rcMonitor.Bottom - point.Y))
                    {
                        if (dx > Math.Abs(point.Y - monInfo.rcMonitor.Top))
                        {
                            currentEdge = Edge.Top;
                           
                        }
                    }
                    else
                    {
                        if (dx > Math.Abs(monInfo.rcMonitor.Bottom - point.Y))
                        {
                            currentEdge = Edge.Bottom;
                        }
                    }
                }

                if (currentEdge != Edge)
                {
                    // ModifyRectPosition sets Edge to the new edge unless its orientation is
                    // refused, and MoveToPosition shows the bar there before EdgeChanged is
                    // raised.
                    ModifyRectPosition(currentEdge, hMon);
                    
                    MoveToPosition();

                    OnEdgeChanged(Edge);
                }
            }
        }
    }
}
