/*
 * Keeps an image filled with what lies on screen behind a WPF window, or, when no capture is made,
 * repaints the window by hiding and reshowing it. Each instance hooks its window's message loop: a
 * show message triggers an immediate capture, moves and resizes set a Force bit that is acted on
 * at mouse-up or at the end of a size/move loop, and z-order changes set a MarkOnly bit that a
 * shared one-shot dispatcher timer later acts on. Instances are found through the WindowManager
 * property bag entry keyed by Name. The static all dictionary counts them, so the first one starts
 * a registry watcher on the user's desktop settings key and the last one disposed stops it; a
 * change there forces a repaint of every registered window. Capture either copies the screen
 * rectangle directly, prints the window returned by GetProgramManagerWindow, or composites the
 * visible, non-layered windows behind the target in back-to-front order.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

using Microsoft.Win32;

namespace Jalvaro.UI
{
   /// <summary>
   /// An instance belongs to one window from construction until Dispose, which runs on the window's
   /// Closing event or when WindowManager removes the window.
   /// </summary>
   public class ScreenBackgroundMonitor : IDisposable
   {
      /// <summary>
      /// When false, pure z-order changes are ignored by the hook, so only moves, resizes, shows
      /// and explicit requests cause repaints. Being static, it applies to every instance.
      /// </summary>
      public static bool ZorderTriggersRepaint = true;

      /// <summary>
      /// Key under which each instance is looked up in a window's WindowManager property bag by the
      /// static handlers, ForceRepaint and Pause.
      /// </summary>
      public static readonly string Name = "ScreenBackgroundMonitor";
      public static readonly string WindowCaptureModeString = "$Window.CaptureMode";

      public IImage Image { get; private set; }
      public WindowCaptureMode WindowCaptureMode { get; set; }

      /// <summary>
      /// Pending-repaint bits, combined with |= and cleared with &amp;=. InvalidateWindow repaints
      /// for any value other than Ok and then resets to Ok. Timer_Tick acts only on exactly
      /// MarkOnly, so a window holding MarkOnly|Force waits for the mouse-up path instead.
      /// </summary>
      [Flags]
      enum Invalidation
      {
         Ok = 0,
         Invalid = 1,
         Force = 2,
         MarkOnly = 4,
         ClearOnly = 8
      }

      Window window;
      HwndSource hwndSource;
      /// <summary>
      /// Pending repaint bits for this window; Ok means there is nothing to do.
      /// </summary>
      Invalidation invalidation = Invalidation.Ok;
      /// <summary>
      /// One timer shared by all instances; its interval is fixed by the mode of whichever instance
      /// first creates it.
      /// </summary>
      static DispatcherTimer timer = null;
      /// <summary>
      /// Set to false when the application loses activation; the next qualifying z-order change
      /// then skips the overlap test and sets it back to true.
      /// </summary>
      static bool checkOverlap = true;
      /// <summary>
      /// Registered instances keyed by window. Its count decides when the static registry watcher
      /// is started (first add) and stopped (last removal), and its keys are the windows repainted
      /// on a registry change.
      /// </summary>
      static ConcurrentDictionary<Window, ScreenBackgroundMonitor> all = new ConcurrentDictionary<Window, ScreenBackgroundMonitor>();
      static RegistryWatcher regWatcher;
      /// <summary>
      /// While true, InvalidateWindow does nothing and leaves the pending bits set, so the first
      /// repaint request after unpausing also carries them.
      /// </summary>
      bool isPaused;

      /// <summary>
      /// Runs on first use of the type and needs Application.Current to exist, since it subscribes
      /// to that object's Deactivated event.
      /// </summary>
      static ScreenBackgroundMonitor()
      {
         Application.Current.Deactivated += App_Deactivated;
         WindowManager.Removed += WindowManager_Removed;
      }

      /// <summary>
      /// Disposes the instance stored under Name when WindowManager drops a window. If Closing
      /// already disposed it, this second Dispose does nothing because window is by then null.
      /// </summary>
      static void WindowManager_Removed(Window key, PropertyBag value)
      {
         var item = (ScreenBackgroundMonitor)value[Name];
         if (item != null)
         {
            item.Dispose();
         }
      }

      /// <summary>
      /// The window must already have an HwndSource (it has been shown or its source initialised);
      /// otherwise hwndSource is null and SubscribeEvents cannot add the hook. The Invalid state
      /// followed by InvalidateWindow gives an immediate first paint.
      /// </summary>
      public ScreenBackgroundMonitor(Window window, IImage image, WindowCaptureMode windowCaptureMode = WindowCaptureMode.Normal)
      {
         this.window = window;
         hwndSource = PresentationSource.FromVisual(this.window) as HwndSource;
         Image = image;
         WindowCaptureMode = windowCaptureMode;
         SubscribeEvents();
         invalidation = Invalidation.Invalid;
         InvalidateWindow();

         // TryAdd returns false for a window that already has a registered instance, and the
         // watcher is created only when this insert makes the count one. Example: the first
         // window's insert gives count 1 and starts the watcher; a second window's insert gives 2
         // and reuses it.
         if (all.TryAdd(this.window, this) && all.Count == 1)
         {
            try
            {
               // Watches the current user's Control Panel\Desktop key under HKEY_USERS, addressed
               // by the user's SID. If starting fails, the exception is logged and construction
               // continues without a watcher.
               regWatcher = new RegistryWatcher
               (
                  Registry.Users,
                  String.Format("{0}\\Control Panel\\Desktop\\", WindowsIdentity.GetCurrent().User),
                  "(Default)"
               );
               regWatcher.RegistryKeyChangeEvent += RegWatcher_RegistryKeyChanged;

               regWatcher.Start();
            }
            catch (Exception e)
            {
               Log.Instance.Error(e, "Starting desktop wallpaper watcher");
            }
         }
      }

      /// <summary>
      /// Runs for any change the watcher reports. When the desktop icons are hidden, it shows them
      /// and hides them again, then forces a repaint of every registered window; ForceRepaint moves
      /// each call onto that window's dispatcher where needed.
      /// </summary>
      void RegWatcher_RegistryKeyChanged(object sender, RegistryKeyChangeEventArgs args)
      {
         if (!Native.Shell.AreDeskTopIconsVisible)
         {
            Native.Shell.ShowDesktopIcons(true);
            Native.Shell.ShowDesktopIcons(false);
         }

         foreach (var key in all.Keys)
         {
            ForceRepaint(key);
         }
      }

      /// <summary>
      /// Only clears checkOverlap; the z-order branch of HwndSourceHook consumes it.
      /// </summary>
      static void App_Deactivated(object sender, EventArgs e)
      {
         checkOverlap = false;
      }

      /// <summary>
      /// A repeated call does nothing, because window is set to null at the end. The registry
      /// watcher is torn down only when this removal empties all. The static field is cleared
      /// before Stop and Dispose, whose exceptions are swallowed so the window's own teardown still
      /// finishes.
      /// </summary>
      public void Dispose()
      {
         if (null != window)
         {
            ScreenBackgroundMonitor item;
            if (all.TryRemove(window, out item) && all.Count == 0)
            {
               var watcher = regWatcher;
               if (null != watcher)
               {
                  regWatcher.RegistryKeyChangeEvent -= RegWatcher_RegistryKeyChanged;
                  regWatcher = null;

                  try
                  {
                     watcher.Stop();
                  }
                  catch { }

                  try
                  {
                     watcher.Dispose();
                  }
                  catch { }
               }
            }

            PauseEvents();
            window = null;
         }
      }

      /// <summary>
      /// Pairs with PauseEvents, which undoes each of these three subscriptions.
      /// </summary>
      void SubscribeEvents()
      {
         hwndSource.AddHook(HwndSourceHook);
         window.StateChanged += Window_StateChanged;
         window.Closing += window_Closing;
      }

      /// <summary>
      /// Looks the source up again rather than using hwndSource, and skips RemoveHook when the
      /// window no longer has one. In Normal mode it activates the owner window, if there is one.
      /// </summary>
      void PauseEvents()
      {
         var source = PresentationSource.FromVisual(window) as HwndSource;
         if (null != source)
            source.RemoveHook(HwndSourceHook);

         window.StateChanged -= Window_StateChanged;
         window.Closing -= window_Closing;

         if (WindowCaptureMode.Normal == WindowCaptureMode && null != window.Owner)
         {
            window.Owner.Activate();
         }
      }

      /// <summary>
      /// Restoring or maximising posts a ClearOnly request; minimising does nothing.
      /// </summary>
      void Window_StateChanged(object sender, EventArgs e)
      {
         if (WindowState.Minimized != window.WindowState)
         {
            RequestInvalidation(Invalidation.ClearOnly);
         }
      }

      void window_Closing(object sender, EventArgs e)
      {
         Dispose();
      }

      /// <summary>
      /// Bits accumulate, and the repaint is posted to the window's dispatcher at Normal priority,
      /// so it runs after the current message rather than inside it. Several requests made before
      /// it runs still produce one repaint, because the first InvalidateWindow resets the bits to
      /// Ok.
      /// </summary>
      void RequestInvalidation(Invalidation invalidation)
      {
         this.invalidation |= invalidation;
         window.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new SendOrPostCallback(OnInvalidation), null);
      }

      /// <summary>
      /// Creates the shared timer on first use: 250 ms in Normal mode and 20 ms otherwise, at
      /// ApplicationIdle priority so ticks wait for an idle dispatcher. A running timer is not
      /// restarted, so repeated z-order messages within one interval lead to a single tick.
      /// </summary>
      void RequestTimer()
      {
         if (null == timer)
         {
            timer = new DispatcherTimer(DispatcherPriority.ApplicationIdle);
            if (WindowCaptureMode.Normal == WindowCaptureMode)
            {
               timer.Interval = TimeSpan.FromMilliseconds(250);
            }
            else
            {
               timer.Interval = TimeSpan.FromMilliseconds(20);
            }
            timer.Tick += Timer_Tick;
         }

         if (!timer.IsEnabled)
            timer.Start();
      }

      /// <summary>
      /// One-shot: the timer stops itself, then repaints each managed window whose bits are exactly
      /// MarkOnly; windows holding other bits are left to their own paths.
      /// </summary>
      static void Timer_Tick(object sender, EventArgs e)
      {
         if (null != timer)
         {
            timer.Stop();

            foreach (var item in WindowManager.Items)
            {
               ScreenBackgroundMonitor instance = (ScreenBackgroundMonitor)item.Value[Name];
               if (null != instance && Invalidation.MarkOnly == instance.invalidation)
               {
                  instance.InvalidateWindow();
               }
            }
         }
      }

      /// <summary>
      /// Clears the bits before repainting, so a request raised during the repaint is kept for the
      /// next call. DesktopOnly and Intersect try a capture and invalidate the visual. Normal mode,
      /// or a capture that produced no image, falls back to hiding and reshowing the window.
      /// </summary>
      void InvalidateWindow()
      {
         //Check if explicitly paused
         if (!isPaused && Invalidation.Ok != invalidation)
         {
            invalidation = Invalidation.Ok;

            bool isHandled = false;
            switch (WindowCaptureMode)
            {
               case WindowCaptureMode.DesktopOnly:
               case WindowCaptureMode.Intersect:
                  isHandled = CreateScreenCopy(WindowCaptureMode);
                  if (isHandled)
                  {
                     window.InvalidateVisual();
                  }
                  break;
            }

            if (!isHandled)
            {
               // Activation is kept across Hide and Show. If the owner was active, the window is
               // shown without activation and the owner is reactivated; otherwise the window is
               // shown activated and reactivated only if it was active before. Example: active
               // owner, inactive window gives isOwnerActive true and isActivated false.
               var isOwnerActive = null != window.Owner ? window.Owner.IsActive : false;
               var isActivated = isOwnerActive ? false : window.IsActive;

               window.Hide();

               window.ShowActivated = isActivated;
               window.Show();

               if (isOwnerActive)
               {
                  window.Owner.Activate();
               }
               else if (isActivated)
               {
                  window.Activate();
               }
            }
         }
      }

      /// <summary>
      /// From another thread it posts itself to the window's dispatcher and returns true at once,
      /// before knowing whether the window has an instance. On the owning thread it returns false
      /// when nothing is stored under Name; otherwise it sets Force, replacing any other pending
      /// bits, and repaints immediately unless paused.
      /// </summary>
      public static bool ForceRepaint(Window window)
      {
         if (!window.CheckAccess())
         {
            window.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new SendOrPostCallback(param => ForceRepaint(window)), null);
            return true;
         }

         bool success = false;
         dynamic instance = WindowManager.GetProperty(window, Name);
         if (null != instance)
         {
            instance.invalidation = Invalidation.Force;
            instance.InvalidateWindow();

            success = true;
         }

         return success;
      }

      /// <summary>
      /// Sets the pause flag without touching pending bits or triggering a repaint, and returns
      /// false when the window has no instance. It does not marshal to the window's thread.
      /// </summary>
      public static bool Pause(Window window, bool isPaused)
      {
         bool success = false;
         dynamic instance = WindowManager.GetProperty(window, Name);
         if (null != instance)
         {
            instance.isPaused = isPaused;
            success = true;
         }

         return success;
      }

      /// <summary>
      /// Stores the result in Image.Source even when it is null, and reports success only for a
      /// non-null image. Intersect composites the windows behind the target, DesktopOnly prints
      /// only the GetProgramManagerWindow window, and any other mode copies the screen pixels under
      /// the window.
      /// </summary>
      bool CreateScreenCopy(WindowCaptureMode windowCaptureMode)
      {
         switch (windowCaptureMode)
         {
            case WindowCaptureMode.Intersect:
               Image.Source = MyScreenCopy.Create(hwndSource.Handle, IntPtr.Zero);
               break;
            case WindowCaptureMode.DesktopOnly:
               Image.Source = MyScreenCopy.Create(hwndSource.Handle, Native.Shell.GetProgramManagerWindow());
               break;
            default:
               Image.Source = CopyScreen(window.PointToScreen(new System.Windows.Point(0, 0)), window.RenderSize);
               break;
         }

         if (null == Image.Source)
            return false;

         return true;
      }

      /// <summary>
      /// Returns false without checking anything when exactly one window is managed. Otherwise it
      /// tests the modified window's shrunk rectangle against every other managed window that has
      /// an instance and stops at the first intersection. Positions come from Left/Top and sizes
      /// from RenderSize, so both are in WPF units, not pixels.
      /// </summary>
      static bool OverlapsManagedWindow(Window windowModified)
      {
         bool overlaps = false;

         //
         // Don't execute the have updated positions algorithm if no changes have to be
         // made (for example shell window activation can generate a position changed event.)
         //
         if (1 != WindowManager.Count)
         {
            var rect = new Rect(windowModified.Left, windowModified.Top, windowModified.RenderSize.Width, windowModified.RenderSize.Height);
            // Example: a window at (10,20) sized 100x50 becomes (11,21) sized 98x48, so two
            // windows that only share an edge are not counted as overlapping.
            rect.Inflate(-1, -1); //This needs to be done because of WM_NCHIT fallthrough by overlapping window edges

            foreach (var m in WindowManager.Items)
            {
               var window = m.Key;
               if (windowModified != window)
               {
                  var instance = (ScreenBackgroundMonitor)m.Value[Name];
                  if (null != instance)
                  {
                     var windowRect = new Rect(window.Left, window.Top, window.RenderSize.Width, window.RenderSize.Height);
                     if (rect.IntersectsWith(windowRect))
                     {

                        Rect.Intersect(rect, windowRect);

                        overlaps = true;
                        break;
                     }
                  }
               }
            }
         }

         return overlaps;
      }

      /// <summary>
      /// ORs the given bits into every other non-minimised managed window that has an instance,
      /// without repainting, and reports whether any such window was found.
      /// </summary>
      static bool InvalidateManagedWindows(Invalidation invalidationUpdated, Window windowExcluded)
      {
         bool containsManagedWindow = false;
         foreach (var m in WindowManager.Items)
         {
            var window = m.Key;
            if (windowExcluded != window && WindowState.Minimized != window.WindowState)
            {
               var instance = (ScreenBackgroundMonitor)m.Value[Name];
               if (null != instance)
               {
                  containsManagedWindow = true;

                  instance.invalidation |= invalidationUpdated;
               }
            }
         }

         return containsManagedWindow;
      }

      /// <summary>
      /// Never sets handled and always returns zero, so WPF still processes every message itself.
      /// </summary>
      IntPtr HwndSourceHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
      {
         const int
         WM_SHOWWINDOW = 0x18,
         WM_WINDOWPOSCHANGED = 0x47,
         WM_LBUTTONDOWN = 0x201,
         WM_LBUTTONUP = 0x202,
         WM_EXITSIZEMOVE = 0x232;

         const uint
         SWP_NOSIZE = 0x1,
         SWP_NOMOVE = 0x2,
         SWP_NOZORDER = 0x4,
         SWP_NOACTIVATE = 0x10;

         switch (msg)
         {
            case WM_SHOWWINDOW:
               // Acts only when the window is being shown: it blocks this thread for 250 ms, then
               // captures. If the chosen mode yields no image, the direct screen copy is tried
               // instead.
               if (Convert.ToBoolean(wParam.ToInt32()))
               {
                  Thread.Sleep(250);
                  if (!CreateScreenCopy(WindowCaptureMode) && WindowCaptureMode != WindowCaptureMode.Normal)
                  {
                     CreateScreenCopy(WindowCaptureMode.Normal);
                  }
               }
               break;

            case WM_WINDOWPOSCHANGED:
               {
                  // A move or resize is any change whose flags lack SWP_NOMOVE or lack SWP_NOSIZE.
                  var pos = (Native.User32.WindowPos)Marshal.PtrToStructure(lParam, typeof(Native.User32.WindowPos));
                  if (0 == (pos.flags & SWP_NOMOVE) || 0 == (pos.flags & SWP_NOSIZE))
                  {
                     // A move or resize while the window is loaded and active only records Force;
                     // the repaint happens at WM_LBUTTONUP or WM_EXITSIZEMOVE.
                     if (window.IsLoaded && window.IsActive)
                     {
                        invalidation |= Invalidation.Force;
                     }
                  }
                  else if (ZorderTriggersRepaint)
                  {
                     // Other position changes count only when the window was not sent to the
                     // bottom, its z-order actually changed, activation was not suppressed, and
                     // the window is loaded but inactive.
                     if (pos.hwndInsertAfter != Native.User32.HWND_BOTTOM && 0 == (pos.flags & SWP_NOZORDER) && 0 == (pos.flags & SWP_NOACTIVATE) && !window.IsActive && window.IsLoaded)
                     {
                        bool containsManagedWindow = true;
                        // While checkOverlap is false, after the application was deactivated, the
                        // overlap test is skipped and the change is treated as touching a managed
                        // window; the flag is then set back to true.
                        if (checkOverlap)
                        {
                           containsManagedWindow = OverlapsManagedWindow(window);
                        }

                        if (containsManagedWindow)
                        {
                           // Marks the window; the shared timer that later repaints it starts only
                           // if the window touches another managed window or the overlap test was
                           // skipped.
                           invalidation |= Invalidation.MarkOnly;

                           if (WindowCaptureMode.Normal == WindowCaptureMode)
                           {
                              //
                              // Hit testing, this is a workaround because WM_NCHITTEST doesn't sent properly on fallthrough when the the window is in shell refresh mode
                              //
                              var position = Mouse.GetPosition(window);
                              // In Normal mode, if the mouse is over a hit-testable part of this
                              // window, the mark is removed and no timer is requested.
                              if (null != VisualTreeHelper.HitTest(window, position))
                              {
                                 //Remove mark
                                 invalidation &= ~Invalidation.MarkOnly;
                                 containsManagedWindow = false;
                              }
                           }
                        }

                        if (!checkOverlap)
                            checkOverlap = true;

                        if (containsManagedWindow)
                        {
                           RequestTimer();
                        }
                     }
                  }

                  //Assign the structure
                  Marshal.StructureToPtr(pos, lParam, false);
               }
               break;

            case WM_LBUTTONDOWN:
            case WM_LBUTTONUP:
            case WM_EXITSIZEMOVE:
               // Pressing the button discards Force left over from earlier moves. Moves made
               // during the drag set it again, so the release or the end of the size/move loop
               // repaints once.
               if (WM_LBUTTONDOWN == msg)
               {
                  invalidation &= ~Invalidation.Force;
               }

               if (Invalidation.Force == (invalidation & Invalidation.Force))
               {
                  InvalidateWindow();
               }
               break;
         }

         return IntPtr.Zero;
      }

      #region Capture

      [DllImport("gdi32.dll")]
      static extern bool DeleteObject(IntPtr hObject);

      /// <summary>
      /// Copies the screen pixels at the given screen position into a 32-bit ARGB bitmap of the
      /// given size, truncated to whole pixels (100.7 becomes 100), and converts the result to a
      /// WPF image source.
      /// </summary>
      public static ImageSource CopyScreen(System.Windows.Point point, System.Windows.Size size)
      {
         using (var screenBmp = new Bitmap((int)size.Width, (int)size.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
         using (var bmpGraphics = Graphics.FromImage(screenBmp))
         {
            bmpGraphics.CopyFromScreen((int)point.X, (int)point.Y, 0, 0, screenBmp.Size);
            // The GDI bitmap from GetHbitmap is the caller's and is deleted once WPF has copied it.
            var hBitmap = screenBmp.GetHbitmap();
            try
            {
               return Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            }
            finally
            {
               DeleteObject(hBitmap);
            }
         }
      }

      /// <summary>
      /// Renders a whole window into a new bitmap through the PrintWindow API. Returns null for a
      /// zero width or height, or when PrintWindow reports failure; otherwise the caller owns the
      /// bitmap and must dispose it.
      /// </summary>
      public static Bitmap PrintWindow(IntPtr hwnd)
      {
         var rect = new Native.User32.RECT(hwnd);
         Bitmap img = null;
         if (rect.Width != 0 && rect.Height != 0)
         {
            img = new Bitmap(rect.Width, rect.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (Graphics gfxBmp = Graphics.FromImage(img))
            {
               var hdcBitmap = gfxBmp.GetHdc();
               if (!Native.User32.PrintWindow(hwnd, hdcBitmap, 0))
               {
                  img.Dispose();
                  img = null;
               }
               gfxBmp.ReleaseHdc(hdcBitmap);
            }
         }
         return img;
      }

      /// <summary>
      /// Dispatcher callback posted by RequestInvalidation.
      /// </summary>
      void OnInvalidation(object arg)
      {
         InvalidateWindow();
      }

      /// <summary>
      /// Builds a composite image of what lies behind one window: each relevant window is printed,
      /// and its overlapping part is drawn onto a canvas sized like the target. Create disposes the
      /// instance before returning.
      /// </summary>
      class MyScreenCopy : IDisposable
      {
         /// <summary>
         /// Windows to draw, each with the part that overlaps the target in screen coordinates. New
         /// entries are inserted at index 0, which keeps the list back to front.
         /// </summary>
         List<KeyValuePair<IntPtr, Rect>> hwnds = new List<KeyValuePair<IntPtr, Rect>>();
         /// <summary>
         /// Target window rectangle in screen coordinates, shrunk by one unit per side after the
         /// canvas was sized from it.
         /// </summary>
         Rect rect;
         Bitmap newImage;
         Graphics graph;

         public IntPtr Handle { get; private set; }

         MyScreenCopy()
         {
         }

         /// <summary>
         /// The canvas size comes from the full window rectangle truncated to int. The shrink comes
         /// afterwards, so only the overlap tests use the smaller rectangle.
         /// </summary>
         MyScreenCopy(IntPtr hwnd)
         {
            this.Handle = hwnd;
            this.rect = Native.User32.RECT.Convert(hwnd);
            this.newImage = new Bitmap((int)this.rect.Width, (int)this.rect.Height);
            this.graph = System.Drawing.Graphics.FromImage(this.newImage);

            this.rect.Inflate(-1, -1); //This needs to be done because of WM_NCHIT fallthrough by overlapping window edges
         }

         public void Dispose()
         {
            this.hwnds.Clear();

            if (null != newImage)
            {
               newImage.Dispose();
               newImage = null;
            }

            if (null != graph)
            {
               graph.Dispose();
               graph = null;
            }
         }

         /// <summary>
         /// With a parent handle, only that window is drawn, using its full rectangle. Without one,
         /// top-level windows are walked from the top of the z-order; nothing is collected until
         /// the target is passed, and then each window below it is filtered. Because FilterWindow
         /// prepends, nearer windows are painted over farther ones. Example: z-order A, target, B,
         /// C yields [C, B].
         /// </summary>
         public static ImageSource Create(IntPtr hwnd, IntPtr parent)
         {
            const int GW_HWNDNEXT = 2;

            using (var screenCopy = new MyScreenCopy(hwnd))
            {
               if (IntPtr.Zero != parent)
               {
                  Rect rectangle = Native.User32.RECT.Convert(parent);
                  screenCopy.hwnds.Insert(0, new KeyValuePair<IntPtr, Rect>(parent, rectangle));
               }
               else
               {
                  //
                  // Populate all the handles
                  //
                  bool containsTarget = false;
                  IntPtr target = screenCopy.Handle;
                  IntPtr nextHwnd = Native.User32.GetTopWindow(IntPtr.Zero);
                  while (IntPtr.Zero != nextHwnd)
                  {
                     if (nextHwnd == target)
                     {
                        containsTarget = true;
                     }
                     else if (containsTarget)
                     {
                        screenCopy.FilterWindow(nextHwnd);
                     }

                     nextHwnd = Native.User32.GetNextWindow(nextHwnd, GW_HWNDNEXT);
                  }
               }

               foreach (var wm in screenCopy.hwnds)
               {
                  using (Bitmap img = PrintWindow(wm.Key))
                  {
                     if (null != img)
                     {
                        // Source offset: the overlap's top-left corner converted into the printed
                        // window's client coordinates, clamped at zero.
                        var point = new Native.User32.POINT((int)wm.Value.Left, (int)wm.Value.Top);

                        //
                        //In some cases the system tray produces negative coordinates for no apparent sensible reason, for now this fixes it.
                        //
                        Native.User32.ScreenToClient(wm.Key, ref point);
                        if (point.X < 0)
                        {
                           point.X = 0;
                        }
                        if (point.Y < 0)
                        {
                           point.Y = 0;
                        }

                        // Only the overlapping region is cut from the printed window. It is then
                        // drawn at the same screen position, converted into the target's client
                        // coordinates.
                        Rectangle srcRect = new Rectangle(point.X, point.Y, (int)wm.Value.Width, (int)wm.Value.Height);
                        using (var img2 = img.Clone(srcRect, img.PixelFormat))
                        {
                           point.X = (int)wm.Value.Left;
                           point.Y = (int)wm.Value.Top;
                           Native.User32.ScreenToClient(hwnd, ref point);

                           // After cloning, the source rectangle is moved to the origin, because
                           // it now refers to the cropped copy.
                           srcRect.Y = srcRect.X = 0;
                           screenCopy.graph.DrawImage(img2, point.X, point.Y, srcRect, GraphicsUnit.Pixel);
                        }
                        img.Dispose();
                     }
                  }
               }

               // The GDI bitmap from GetHbitmap is deleted once WPF has copied it.
               var hBitmap = screenCopy.newImage.GetHbitmap();
               try
               {
                  return Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
               }
               finally
               {
                  DeleteObject(hBitmap);
               }
            }
         }

         /// <summary>
         /// Accepts a window only if it is visible, overlaps the shrunk target rectangle and lacks
         /// WS_EX_LAYERED. The stored rectangle is that overlap, not the whole window.
         /// </summary>
         public void FilterWindow(IntPtr wm)
         {
            const int GWL_EXSTYLE = -20;
            const int WS_EX_LAYERED = 0x80000;

            if (Native.User32.IsWindowVisible(wm))
            {
               Rect rectangle = Native.User32.RECT.Convert(wm);
               rectangle = Rect.Intersect(this.rect, rectangle);
               if (Rect.Empty != rectangle && 0 == (Native.User32.GetWindowLong(wm, GWL_EXSTYLE) & WS_EX_LAYERED))
               {
                  hwnds.Insert(0, new KeyValuePair<IntPtr, Rect>(wm, rectangle));
               }
            }
         }

         /// <summary>
         /// Reports whether any collected window's overlap rectangle fully contains the given
         /// rectangle.
         /// </summary>
         bool IsOccluded(Rect rect)
         {
            foreach (var wm in this.hwnds)
            {
               if (wm.Value.Contains(rect))
               {
                  return true;
               }
            }
            return false;
         }
      }
      #endregion

   }
}
