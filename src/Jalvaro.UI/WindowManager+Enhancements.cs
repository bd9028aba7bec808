namespace Jalvaro.UI
{
    using System;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Interop;
    using System.Windows.Input;
    using System.Windows.Threading;
    using System.ComponentModel;
    using Jalvaro.Collections;

    /// <summary>Provides window modifications for Jalvaro windows.</summary>
    public class WindowEnhancements
    {
        /// <summary>The name used when passing WindowEnhancements off to the <see cref="WindowManager"/> property bag.</summary>
        public static readonly string Name;
        private bool m_StickOnMove;
        private static INativeUI m_NativeUI;
        private IStickyWindow m_StickyWindow;
        private bool m_IsMoving;
        private ItemContainer m_Configuration;
        private Window m_Window;

        /// <summary>Gets/sets whether or not the window stick to the edge of the screen or a nearby window.</summary>
        public bool StickOnMove
        {
            // Before the sticky window exists the stored flag is reported; afterwards the sticky
            // window's own setting is authoritative.
            get
            {
                if (m_StickyWindow is null)
                    return m_StickOnMove;

                return m_StickyWindow.StickOnMove;
            }
            set
            {
                // Both copies are updated so the value survives until the sticky window is created
                // in Handle_Loaded.
                if (!(m_StickyWindow is null))
                    m_StickyWindow.StickOnMove = value;

                m_StickOnMove = value;
            }
        }

        /// <summary>
        /// Stores window position and size.
        /// </summary>
        public ItemContainer Configuration { get => m_Configuration; private set => m_Configuration = value; }

        static WindowEnhancements()
        {
            Name = "WindowEnhancements";
            // Removal from the shared bag happens when a window closes, so the enhancements stored
            // under Name are detached and their position saved at that point.
            WindowManager.Removed += (window, properties) =>
            {
                // The property bag is indexed by Name; a window added without enhancements yields
                // null here and is skipped.
                WindowEnhancements enhancements = properties[Name] as WindowEnhancements;

                enhancements?.Remove();
            };
        }

        /// <summary>Overload of this class's constructor.</summary>
        /// <param name="window">The <see cref="Window"/> this overload of the <see cref="WindowEnhancements"/> class will interact with.</param>
        /// <param name="config">The <see cref="ItemContainer"/> to save the location of the window to.</param>
        public WindowEnhancements(Window window, ItemContainer config)
        {
            m_StickOnMove = true;
            m_Window = window;
            Configuration = config;

            // The native UI service is looked up once and shared by all instances; if it is
            // unavailable, snapping stays off but saving and restoring still work.
            if (m_NativeUI is null)
                m_NativeUI = InstanceNotify.Instance.Get<INativeUI>();

            // Initalized, beginning of loading process
            m_Window.Initialized += Handle_Initialized;
        }

        /// <summary>Removes this instance of the <see cref="WindowEnhancements"/> class from being enhanced.</summary>
        public void Remove()
        {
            if (!(m_Window is null))
            {
                m_Window.Closed -= Handle_Closed;
                m_Window.MouseDown -= Handle_MouseDown;
                m_Window.MouseUp -= Handle_MouseUp;

                SavePosition();

                m_Window = null;
            }
        }

        /// <summary>
        /// Restoring happens here rather than in the constructor so the window's own initialisation
        /// has finished, and the handler unhooks itself because Initialized is only expected once.
        /// </summary>
        private void Handle_Initialized(object sender, EventArgs e)
        {
            // Initalized, beginning of loading process
            m_Window.Initialized -= Handle_Initialized;
            RestorePosition();

            m_Window.Loaded += Handle_Loaded;
        }

        /// <summary>
        /// Mouse and closing handlers are attached only once the window is loaded, so snapping
        /// starts after the window has a real on-screen position.
        /// </summary>
        private void Handle_Loaded(object sender, RoutedEventArgs e)
        {
            m_Window.Loaded -= Handle_Loaded;

            // Loaded for display
            m_Window.MouseDown += Handle_MouseDown;
            m_Window.MouseUp += Handle_MouseUp;
            m_Window.Closed += Handle_Closed;

            if (!(m_NativeUI is null))
            {
                m_StickyWindow = m_NativeUI.StickyWindowManager.Add(m_Window);
                // The flag set before loading is carried over, since the sticky window did not
                // exist when StickOnMove was set.
                m_StickyWindow.StickOnMove = m_StickOnMove;
            }
        }

        private void Handle_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Handle dragging
            if (!(m_StickyWindow is null))
                if (m_StickyWindow.StickOnMove)
                {
                    // The mouse point is tested in screen coordinates against the window's outer
                    // bounds, so only presses on the window start a snapping move. PointToScreen
                    // gives device pixels, so the bounds are scaled from device-independent units.
                    Rect bounds = new Rect(m_Window.Left, m_Window.Top, m_Window.ActualWidth, m_Window.ActualHeight);
                    bounds.Transform(PresentationSource.FromVisual(m_Window).CompositionTarget.TransformToDevice);
                    Point mouse = m_Window.PointToScreen(e.GetPosition(m_Window));

                    if (bounds.Contains(mouse))
                    {
                        m_IsMoving = true;
                        m_StickyWindow.StartMove(new System.Drawing.Point((int)mouse.X, (int)mouse.Y));
                    }
                }
        }

        private void Handle_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // EndMove is only sent after a move was started by Handle_MouseDown.
            if (!(m_StickyWindow is null))
                if (m_StickyWindow.StickOnMove && m_IsMoving)
                {
                    m_IsMoving = false;
                    m_StickyWindow.EndMove();
                }
        }

        // Closed, not Closing, so a close that another Closing handler cancels keeps the window
        // enhanced and saves nothing yet.
        private void Handle_Closed(object sender, EventArgs e)
        {
            Remove();
        }

        /// <summary>Saves the window position and size to the <see cref="Configuration"/> <see cref="ItemContainer"/>.</summary>
        public void SavePosition()
        {
            // AddContainer is used so the first save creates the section that RestorePosition
            // later reads with GetContainer.
            var win = Configuration.AddContainer("WindowEnhancements", Permissions.Administrator | Permissions.Device);

            if (!(win is null))
            {
                win.Set("Left", m_Window.Left);
                win.Set("Top", m_Window.Top);
                win.Set("Width", m_Window.Width);
                win.Set("Height", m_Window.Height);
            }
        }

        /// <summary>Restores the window position and size from the <see cref="Configuration"/> <see cref="ItemContainer"/>.</summary>
        public void RestorePosition()
        {
            var win = Configuration.GetContainer("WindowEnhancements");

            if (win is null)
            {
                // With nothing stored yet, the window opens centred on its owner.
                m_Window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                return;
            }

            // https://stackoverflow.com/a/36158839
            try
            {
                double l = (double)win.Get("Left", null);
                double t = (double)win.Get("Top", null);
                double w = (double)win.Get("Width", null);
                double h = (double)win.Get("Height", null);

                // A saved size of zero or less means nothing usable was stored, so the window
                // keeps its default size and placement.
                if (w > 0.0d && h > 0.0d)
                {
                    // The virtual screen spans all monitors, so a window saved on a secondary
                    // monitor stays there if that monitor still exists.
                    double dLeft = SystemParameters.VirtualScreenLeft;
                    double dTop = SystemParameters.VirtualScreenTop;
                    double dHeight = SystemParameters.VirtualScreenHeight;
                    double dWidth = SystemParameters.VirtualScreenWidth;

                    // Width right
                    if ((l + w) > (dLeft + dWidth))
                        l = (dLeft + dWidth) - w;

                    // Height bottom
                    if ((t + h) > (dTop + dHeight))
                        t = (dTop + dHeight) - h;

                    // Negative Left
                    if (l < dLeft)
                        l = dLeft;

                    // Negative Top
                    if (t < dTop)
                        t = dTop;

                    // Manual is required for Left and Top to be honoured; this runs from
                    // Initialized, before the window is shown, so the restored placement is
                    // applied on first display.
                    m_Window.WindowStartupLocation = WindowStartupLocation.Manual;
                    m_Window.Left = l;
                    m_Window.Top = t;
                    m_Window.Width = w;
                    m_Window.Height = h;
                }
            }
            catch (Exception) { }
        }
    }

    /// <summary>Provides a Jalvaro property bag that allows you to associate attributes with <see cref="Window"/> objects.</summary>
    public static class WindowManager
    {
        private static Collections.DictionaryBag<Window> m_Bag;

        /// <summary>Raised when a <see cref="Window"/> is added. The <see cref="PropertyBag"/> is empty.</summary>
        public static event Collections.DictionaryBagEvent<Window> Added
        {
            add => m_Bag.Added += value;
            remove => m_Bag.Added -= value;
        }

        /// <summary>Raised when a <see cref="Window"/> is removed. The <see cref="PropertyBag"/> contains attributes associated with the element.</summary>
        public static event Collections.DictionaryBagEvent<Window> Removed
        {
            add => m_Bag.Removed += value;
            remove => m_Bag.Removed -= value;
        }

        /// <summary>Returns the number of <see cref="Window"/> objects in the bag.</summary>
        public static int Count => m_Bag.Count;

        /// <summary>Returns an array of dictionary <see cref="KeyValuePair{Window, PropertyBag}"/>s by <see cref="Window"/>.</summary>
        public static KeyValuePair<Window, PropertyBag>[] Items => m_Bag.Items;

        /// <summary>
        /// A closed window is removed from the bag, which raises Removed with its attributes still
        /// attached. Closed is used, not Closing, so a cancelled close keeps the window in the bag.
        /// </summary>
        private static void Window_Closed(object sender, EventArgs e)
        {
            m_Bag.Remove((Window)sender);
        }

        /// <summary>Adds a <see cref="Window"/> into the bag.</summary>
        /// <param name="window">The <see cref="Window"/> to add, currently cannot be <see langword="null"/>.</param>
        /// <returns>The <see cref="PropertyBag"/> containing properties added to this <see cref="Window"/>.</returns>
        public static PropertyBag Add(Window window)
        {
            PropertyBag pb = m_Bag.Add(window);

            // The Closed hook is attached only when the bag accepted the window, so a rejected
            // add leaves no handler behind.
            if (pb !=null)
                window.Closed += Window_Closed;

            return pb;
        }

        /// <summary>Removes a <see cref="Window"/> from the bag. This may not always get fired before the <see cref="Window"/> goes out of scope.</summary>
        /// <param name="window">The <see cref="Window"/> to remove, currently cannot be <see langword="null"/>.</param>
        /// <returns>The <see cref="PropertyBag"/> containing the properties that were associated with the removed <see cref="Window"/>.</returns>
        public static PropertyBag Remove(Window window)
        {
            PropertyBag pb = m_Bag.Remove(window);

            // The handler is detached only when the window was actually in the bag, matching Add.
            if (pb != null)
                window.Closed -= Window_Closed;

            return pb;
        }

        /// <summary>Sets the value for a <see cref="Window"/>'s associated property.</summary>
        /// <param name="window">The element the attribute belongs to, currently cannot be <see langword="null"/>.</param>
        /// <param name="name">The name of the attribute, or key in the dictionary.</param>
        /// <param name="property">The value to associate. Any <see cref="Enum"/> can be passed, but sometimes your enum won't translate properly between versions of your library, so try to avoid it, or verify it.</param>
        public static void SetProperty(Window window, string name, object property)
        {
            // The dynamic cast lets the bag pick its SetProperty overload from the value's runtime
            // type instead of object.
            m_Bag.SetProperty(window, name, (dynamic)property);
        }

        /// <summary>Gets the value of an associated <see cref="Window"/>'s property.</summary>
        /// <param name="window">The <see cref="Window"/> the attribute belongs to, currently cannot be <see langword="null"/>.</param>
        /// <param name="name">The name of the attribute, or key in the dictionary.</param>
        /// <returns>The property associated with the specified name.</returns>
        public static object GetProperty(Window window, string name)
        {
            return m_Bag.GetProperty(window, name);
        }

        /// <summary>Removes the specified property from the <see cref="Window"/>, if it exists, and returns the value.</summary>
        /// <param name="window">The <see cref="Window"/> the attribute belongs to, currently cannot be <see langword="null"/>.</param>
        /// <param name="name">The name of the attribute, or key in the dictionary.</param>
        /// <returns>The property associated with the specified name, prior to removal.</returns>
        /// <remarks>This API supports the Jalvaro+ infrastructure and is not intended to be used directly from your code.</remarks>
        public static object RemoveProperty(Window window, string name)
        {
            return m_Bag.RemoveProperty(window, name);
        }

        static WindowManager()
        {
            m_Bag = new Collections.DictionaryBag<Window>();
        }
    }
}
