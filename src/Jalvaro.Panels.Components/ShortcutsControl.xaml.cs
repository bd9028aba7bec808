/*
 * A WPF panel shows one button per program. Pinned entries come from the files in an
 * application-data folder; unpinned entries come from running programs that have no file there.
 * Window-monitor events attach each window to the entry whose resolved executable path (or a fixed
 * title rule) matches it, and create or drop unpinned entries as windows open and close. All
 * entries live in one observable collection that is bound to the list view, so index i in the
 * collection is also the list view's container index i. ReadLayout sizes the list view's
 * UniformGrid from that count and the cached button size, then asks the host to invalidate.
 * Initialize must run before the control's Loaded event, because Loaded calls ReadLayout, which
 * reads uiControlInfo.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Collections.ObjectModel;

using Jalvaro;
using Jalvaro.Security;

using Brush = System.Windows.Media.Brush;
using ColorConverter = System.Windows.Media.ColorConverter;
using MediaColor = System.Windows.Media.Color;
using BrushConverter = System.Windows.Media.BrushConverter;
using Point = System.Windows.Point;
using Image = System.Windows.Controls.Image;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace Jalvaro.UI {
    using Process = System.Diagnostics.Process;

    /// <summary>
    /// Interaction logic for ShortcutsControl.xaml
    /// </summary>
    public partial class ShortcutsControl : UserControl, IUIControl, IDisposable {
        #region Variables
        /// <summary>
        /// WM_SYSCOMMAND is the standard Win32 system-command message; SC_RESTORE and SC_MINIMIZE
        /// are passed as its wParam in Button_Click to restore or minimize a program's single
        /// window.
        /// </summary>
        private const uint WM_SYSCOMMAND = 0x0112;
        private const int SC_RESTORE = 0xF120;
        private const int SC_MINIMIZE = 0xF020;

        /// <summary>
        /// Set in Initialize. ReadLayout, ResizeButtonLine and OnUIComponentEvent dereference it,
        /// so none of them may run before Initialize.
        /// </summary>
        private IUIControlInfo uiControlInfo;
        /// <summary>
        /// Written in Initialize and at the end of every ReadLayout call, from the group layout's
        /// orientation.
        /// </summary>
        private UIOrientation m_currentOrientation;
        /// <summary>
        /// Start as NaN and are set only by ReadLayout: one to the panel thickness, the other to
        /// the length the buttons need. The host reads them through InitialWidth and InitialHeight.
        /// </summary>
        private double initialWidth;
        private double initialHeight;

        /// <summary>
        /// The list view's items panel, looked up by name once in the Loaded handler. ReadLayout
        /// sets its Rows, Columns, Width and Height, and throws if it was never found.
        /// </summary>
        private UniformGrid itemsControlUniformGrid;

        /// <summary>
        /// Created in Initialize for the shortcut folder and released in Dispose.
        /// </summary>
        private FileSystemWatcher fileSystemWatcher;
        /// <summary>
        /// Holds pinned and unpinned entries together; the bound list view renders them in this
        /// order.
        /// </summary>
        private ObservableCollection<UIShortcut> mshortcuts;
        /// <summary>
        /// Size of one button. It stays 0 until ReadLayout measures the first generated container,
        /// and is then swapped as needed so the longer side lies across the panel's thickness.
        /// </summary>
        private double buttonWidth;
        private double buttonHeight;

        /// <summary>
        /// Keeps EnableWindowMonitor(true) from adding the handler a second time.
        /// </summary>
        private bool bhookTask;
        #endregion

        #region Constructor
        public ShortcutsControl() {
            initialWidth = Double.NaN;
            initialHeight = Double.NaN;

            mshortcuts = new ObservableCollection<UIShortcut>();

            InitializeComponent();

            // listView exists only after InitializeComponent. From this point, additions and
            // removals in the collection create and remove buttons without further code.
            listView.ItemsSource = mshortcuts;

            this.Loaded += ShortcutsControl_Loaded;
        }

        private void ShortcutsControl_Loaded(object sender, RoutedEventArgs e) {
            // Detached first, so that a later Loaded (WPF raises it again when the control is
            // re-added to a tree) does not repeat the lookup or double the subscriptions.
            this.Loaded -= ShortcutsControl_Loaded;

            // The grid belongs to the ItemsPanel template, so its name resolves only in the scope
            // of the generated ItemsPresenter; this is why the visual tree is searched first.
            ItemsPresenter itemsPresenter = FindVisualChild<ItemsPresenter>(listView);

            if (itemsPresenter != null) {
                itemsControlUniformGrid = listView.ItemsPanel.FindName("uniGrid", itemsPresenter) as UniformGrid;
            }

            // The first layout runs once the panel grid is known. Window monitoring starts only
            // after it, so no window event reaches ReadLayout earlier.
            ReadLayout();

            this.SizeChanged += ShortcutsControl_SizeChanged;
            EnableWindowMonitor(true);
        }

        private void ShortcutsControl_SizeChanged(object sender, SizeChangedEventArgs e) {
            // Deferred at ApplicationIdle so that pending layout work finishes first and
            // ReadLayout reads settled sizes. Each size change queues its own call.
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new SendOrPostCallback(DoSizeCallback), null);
        }

        private void Button_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            UIShortcut shortcut = (UIShortcut)((Button)sender).DataContext;
            // The foreground state is saved at press time. An activation event that arrives
            // between the press and the click would otherwise change IsForeground before
            // Button_Click reads it to decide on minimizing.
            shortcut.WasForeground = shortcut.IsForeground;
        }

        private void Button_Click(object sender, RoutedEventArgs e) {
            UIShortcut shortcut = (UIShortcut)((Button)sender).DataContext;
            // With no running window, or with Shift held, a new instance is started, whatever the
            // window state.
            if (shortcut.InstanceCount == 0 || (Keyboard.Modifiers & ModifierKeys.Shift) != 0) {
                shortcut.Run();
                return;
            }

            // Single window: a minimized window is restored; a window that was in front at press
            // time is minimized; any other window is brought to the front. With two or more
            // windows the click does nothing.
            if (1 == shortcut.InstanceCount) {
                IntPtr window = shortcut[0].Handle;
                if (Native.User32.IsIconic(window)) {
                    Native.User32.SendMessage(window, WM_SYSCOMMAND, new IntPtr(SC_RESTORE), IntPtr.Zero);
                    return;
                }

                if (shortcut.WasForeground) {
                    Native.User32.SendMessage(window, WM_SYSCOMMAND, new IntPtr(SC_MINIMIZE), IntPtr.Zero);
                    return;
                }

                Native.User32.SetForegroundWindow(window);
                return;
            }
        }

        private void ResizeButtonLine(Button button) {
            Grid contentGrid = FindVisualChild<Grid>(button);
            if (contentGrid != null) {
                // Idle buttons get bars 8 pixels shorter than the content. Hover or foreground
                // gives full length; for example, a 40-wide content grid gives 32 idle and 40
                // active.
                double barInset = 8;

                var shortcut = button.DataContext as UIShortcut;
                // The button can arrive with a non-shortcut or null DataContext, in which case it
                // is treated as not foreground.
                bool bForeground = shortcut != null ? shortcut.IsForeground : false;

                if (button.IsMouseOver || bForeground) {
                    barInset = 0;
                }

                Rectangle barTopRectangle = (Rectangle)contentGrid.FindName("innerBarTop");
                Rectangle barBottomRectangle = (Rectangle)contentGrid.FindName("innerBarBottom");

                // The bars lie along the panel direction at 2 pixels thick. Any orientation other
                // than these two leaves the bars untouched.
                UIOrientation orientation = uiControlInfo.ControlGroup.Layout.Orientation;
                switch (orientation) {
                    case UIOrientation.Horizontal:
                        barTopRectangle.Width = barBottomRectangle.Width = contentGrid.ActualWidth - barInset;
                        barTopRectangle.Height = barBottomRectangle.Height = 2;
                        return;
                    case UIOrientation.Vertical:
                        barTopRectangle.Width = barBottomRectangle.Width = 2;
                        barTopRectangle.Height = barBottomRectangle.Height = contentGrid.ActualHeight - barInset;
                        return;
                }
            }
        }

        private void Button_MouseEnter(object sender, MouseEventArgs e) {
            ResizeButtonLine(sender as Button);
        }

        private void Button_MouseLeave(object sender, MouseEventArgs e) {
            ResizeButtonLine(sender as Button);
        }

        /// <summary>
        /// Depth-first search that checks each child before descending into it, and returns the
        /// first descendant of the requested type. The start object itself is never tested; the
        /// result is null when nothing matches or obj is null.
        /// </summary>
        private childItem FindVisualChild<childItem>(DependencyObject obj)
            where childItem : DependencyObject {
            if (obj != null) {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++) {
                    DependencyObject child = VisualTreeHelper.GetChild(obj, i);

                    if (child != null && child is childItem)
                        return (childItem)child;

                    childItem childOfChild = FindVisualChild<childItem>(child);

                    if (childOfChild != null)
                        return childOfChild;
                }
            }
            return null;
        }
        #endregion

        #region IUIControl Members

        public object Data {
            get {
                return null;
            }
        }

        public UIControlFlags Flags {
            get {
                return UIControlFlags.None;
            }
        }

        /// <summary>
        /// The control itself is handed to the host as its tile content.
        /// </summary>
        public object TileContent {
            get { return this; }
        }

        public object SettingsContent {
            get { return null; }
        }

        public string DisplayName {
            get { return string.Empty; }
        }

        public uint InitialColor {
            get { return 0xFFFFFF; }
        }

        /// <summary>
        /// NaN until the first ReadLayout; after that, one of the two values is the panel thickness
        /// and the other is the computed length.
        /// </summary>
        public double InitialWidth {
            get { return initialWidth; }
        }

        public double InitialHeight {
            get { return initialHeight; }
        }

        public ContentSize SupportedContentWidth {
            get { return ContentSize.WholeNumbersOnly; }
        }

        public ContentSize SupportedContentHeight {
            get { return ContentSize.WholeNumbersOnly; }
        }

        public AllowedOrientation SupportedOrientation {
            get { return AllowedOrientation.All; }
        }

        /// <summary>
        /// Entries for existing shortcut files are loaded before the watcher starts. The folder
        /// is created first, since both Directory.GetFiles and FileSystemWatcher.Path require it.
        /// </summary>
        public void Initialize(IUIControlInfo uiControlInfo) {
            this.uiControlInfo = uiControlInfo;

            // The folder is "Jalvaro\Shortcuts" under the user's roaming application-data folder.
            string filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Jalvaro\\Shortcuts");
            Directory.CreateDirectory(filePath);
            // Files already present are read once here, before the watcher exists; only later
            // changes reach _fileSystemWatcher_Changed.
            LoadJumpList(filePath);

            fileSystemWatcher = new FileSystemWatcher();
            // Created, Deleted and Changed share one handler, which switches on e.ChangeType.
            fileSystemWatcher.Created += _fileSystemWatcher_Changed;
            fileSystemWatcher.Deleted += _fileSystemWatcher_Changed;
            fileSystemWatcher.Changed += _fileSystemWatcher_Changed;
            fileSystemWatcher.Path = filePath;
            fileSystemWatcher.Filter = "*.lnk";
            // Events start only after Path and Filter are set, so only .lnk changes in this folder
            // are reported.
            fileSystemWatcher.EnableRaisingEvents = true;

            // Subscribed so that a resolution change in this control's group triggers a new
            // layout; Dispose removes it.
            uiControlInfo.Components.Events += OnUIComponentEvent;
            m_currentOrientation = uiControlInfo.ControlGroup.Layout.Orientation;
        }

        void OnUIComponentEvent(object publisher, Enum eventEnum, object data) {
            // Events published by other control groups, or by a publisher that is not a group, are
            // ignored.
            if ((publisher as IUIControlGroup) != uiControlInfo.ControlGroup) {
                return;
            }

            // ReadLayout touches WPF elements, so a call from another thread is re-posted to the
            // dispatcher with the same arguments and handled there.
            if (!this.CheckAccess()) {
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Threading.SendOrPostCallback(arg => {
                    this.OnUIComponentEvent(publisher, eventEnum, data);
                }), null);
                return;
            }

            // Only ResolutionChange acts; every other group event is ignored.
            if (eventEnum is UIControlGroupEvent) {
                switch ((UIControlGroupEvent)eventEnum) {
                    case UIControlGroupEvent.ResolutionChange:
                        ReadLayout();
                        return;
                    default:
                        return;
                }
            }
        }

        /// <summary>
        /// A new menu is built on each opening. Its items are: run (code 0), pin or unpin (code 1),
        /// and, only when windows are open, close (code 2). Marking the event handled keeps the
        /// default context menu from opening.
        /// </summary>
        private void Button_ContextMenuOpening(object sender, ContextMenuEventArgs e) {
            UIShortcut shortcut = (UIShortcut)((Button)sender).DataContext;

            ContextMenu menu = new ContextMenu();

            MenuItem mi = new MenuItem();
            // The first item is labelled with the link or executable file name without its
            // extension, and shows the entry's icon at 16×16.
            mi.Header = Path.GetFileNameWithoutExtension(shortcut.FullPath);
            mi.Tag = new shortcutMenu(shortcut, 0);
            mi.Click += this.Menu_Click;
            mi.Icon = new Image() { Source = shortcut.ImageSource, Width = 16, Height = 16 };
            menu.Items.Add(mi);

            mi = new MenuItem();
            mi.Header = shortcut.IsPinned ? "Unpin from Taskbar" : "Pin to Taskbar";
            mi.Tag = new shortcutMenu(shortcut, 1);
            mi.Click += this.Menu_Click;
            menu.Items.Add(mi);

            if (shortcut.InstanceCount > 0) {
                mi = new MenuItem();
                mi.Header = shortcut.InstanceCount > 1 ? "Close All Windows" : "Close Window";
                mi.Tag = new shortcutMenu(shortcut, 2);
                mi.Click += this.Menu_Click;
                menu.Items.Add(mi);
            }

            menu.IsOpen = true;
            e.Handled = true;
        }

        private void Menu_Click(object sender, RoutedEventArgs e) {
            // e.Source is the clicked item, and its Tag carries the entry and action code assigned
            // when the menu was built.
            MenuItem mi = (MenuItem)e.Source;
            shortcutMenu m = (shortcutMenu)mi.Tag;
            switch (m.Action) {
                case 0:
                    m.Shortcut.Run();
                    break;
                case 1:
                    m.Shortcut.PinUnpin();
                    break;
                case 2:
                    m.Shortcut.Close();
                    break;
            }
        }

        /// <summary>
        /// Couples a menu item with its entry and an action code (0 run, 1 pin/unpin, 2 close) that
        /// Menu_Click switches on.
        /// </summary>
        private class shortcutMenu {
            public UIShortcut Shortcut {
                get;
                private set;
            }

            public int Action {
                get;
                private set;
            }

            public shortcutMenu(UIShortcut pShortcut, int pAction) {
                this.Shortcut = pShortcut;
                this.Action = pAction;
            }
        }

        #region SHELL HOOK helpers

        /// <summary>
        /// Matches windows whose owning process path alone would not find the intended entry. For
        /// class "Shell_TrayWnd", fixed resolved paths are paired with exact titles; for any other
        /// class, fixed executable file names (case-insensitive) are paired with exact titles or
        /// title prefixes. The result is null with index -1 when nothing matches.
        /// </summary>
        private UIShortcut FindPreciseShortcut(IWindowInformation windowInformation, out int index) {
            UIShortcut shortcut = null;
            index = -1;
            UIShortcut shortcutExpl = null;
            int indexExpl = -1;

            // i counts positions in the collection, so the returned index equals the list view
            // container index.
            var i = 0;
            foreach (UIShortcut shortcutIterator in mshortcuts) {
                switch (windowInformation.ClassName) {
                    case "Shell_TrayWnd":
                        if ("C:\\WINDOWS\\Explorer.exe" == shortcutIterator.ResolvedFullPath) {
                            shortcutExpl = shortcutIterator;
                            indexExpl = i;
                            // This break leaves only the switch, not the loop. The shell entry is
                            // kept as a fallback while the loop keeps looking for a listed
                            // path-and-title pair.
                            break;
                        }

                        if (("C:\\Program Files (x86)\\Common Files\\microsoft shared\\WEBCAM\\wlcrdr8.exe" == shortcutIterator.ResolvedFullPath && "Window Live Photo Gallery and Movie Maker" == windowInformation.Title) ||
                            ("C:\\Program Files\\Common Files\\microsoft shared\\WEBCAM\\wlcrdr8.exe" == shortcutIterator.ResolvedFullPath && "Window Live Photo Gallery and Movie Maker" == windowInformation.Title) ||
                            ("C:\\Program Files (x86)\\Windows Live\\Photo Gallery\\WLXPhotoGallery.exe" == shortcutIterator.ResolvedFullPath && "Windows Live Photo Gallery" == windowInformation.Title) ||
                            ("C:\\Program Files\\Windows Live\\Photo Gallery\\WLXPhotoGallery.exe" == shortcutIterator.ResolvedFullPath && "Windows Live Photo Gallery" == windowInformation.Title)) {
                            shortcut = shortcutIterator;
                            index = i;
                        }
                        break;

                    default:
                        // File names compare case-insensitively. Titles are either equal exactly,
                        // or start with or contain a prefix, ignoring case.
                        string fileName = Path.GetFileName(shortcutIterator.ResolvedFullPath);
                        if ((0 == String.Compare(fileName, "AcroRd32.exe", StringComparison.OrdinalIgnoreCase) &&
                            ("Adobe Reader" == windowInformation.Title ||
                            "Window Live Photo Gallery and Movie Maker" == windowInformation.Title || windowInformation.Title.StartsWith("File Verification Progress", StringComparison.OrdinalIgnoreCase) ||
                            windowInformation.Title.StartsWith("File Verification Results", StringComparison.OrdinalIgnoreCase))) ||
                            (0 == String.Compare(fileName, "Pidgin.exe", StringComparison.OrdinalIgnoreCase) &&
                            ("Buddy List" == windowInformation.Title ||
                            "Accounts" == windowInformation.Title ||
                            "Buddies" == windowInformation.Title ||
                            "Conversations" == windowInformation.Title ||
                            "Plugins" == windowInformation.Title ||
                            "Preferences" == windowInformation.Title ||
                            "Privacy" == windowInformation.Title ||
                            "Sounds" == windowInformation.Title ||
                            windowInformation.Title.StartsWith("File Transfers", StringComparison.OrdinalIgnoreCase))) ||
                            (0 == String.Compare(fileName, "devenv.exe", StringComparison.OrdinalIgnoreCase) &&
                            ("Start Page" == windowInformation.Title ||
                            "Breakpoints" == windowInformation.Title ||
                            "Call Stack" == windowInformation.Title ||
                            "Command Window" == windowInformation.Title ||
                            "Immediate Window" == windowInformation.Title ||
                            "Modules" == windowInformation.Title ||
                            "Output" == windowInformation.Title ||
                            "Processes" == windowInformation.Title ||
                            "Profiler" == windowInformation.Title ||
                            "Properties Window" == windowInformation.Title ||
                            "Summary Window" == windowInformation.Title ||
                            windowInformation.Title.StartsWith("Solution Explorer", StringComparison.OrdinalIgnoreCase) ||
                            windowInformation.Title.StartsWith("Solution Explorer - Folder View", StringComparison.OrdinalIgnoreCase) ||
                            windowInformation.Title.StartsWith("Command Window", StringComparison.OrdinalIgnoreCase) ||
                            windowInformation.Title.StartsWith("SQL Server Configuration Manager", StringComparison.OrdinalIgnoreCase))) ||
                            (0 == String.Compare(fileName, "dwm.exe", StringComparison.OrdinalIgnoreCase) &&
                            windowInformation.Title.StartsWith("Desktop Window Manager", StringComparison.OrdinalIgnoreCase)) ||
                            (0 == String.Compare(fileName, "dkp2pmgr.exe", StringComparison.OrdinalIgnoreCase) &&
                            windowInformation.Title.StartsWith("Digital Photo Professional", StringComparison.OrdinalIgnoreCase)) ||
                            (-1 != windowInformation.Title.IndexOf(".NET Framework 4.0 command prompt", StringComparison.OrdinalIgnoreCase) &&
                            0 == String.Compare(fileName, "cmd.exe", StringComparison.OrdinalIgnoreCase)) ||
                            (windowInformation.Title.StartsWith("Administrator: Visual Studio 201", StringComparison.OrdinalIgnoreCase) &&
                            0 == String.Compare(fileName, "cmd.exe", StringComparison.OrdinalIgnoreCase)) ||
                            (windowInformation.Title.StartsWith("Administrator: ", StringComparison.OrdinalIgnoreCase) &&
                            0 == String.Compare(fileName, "cmd.exe", StringComparison.OrdinalIgnoreCase))) {
                            shortcut = shortcutIterator;
                            index = i;
                        }
                        break;
                }

                // The loop stops at the first precise match; the fallback does not set index, so
                // it never stops the loop.
                if (-1 != index) {
                    break;
                }

                i++;
            }

            // A tray-class window that matched no listed pair goes to the remembered shell entry,
            // if the collection has one.
            if (-1 == index && "Shell_TrayWnd" == windowInformation.ClassName && -1 != indexExpl) {
                shortcut = shortcutExpl;
                index = indexExpl;
            }

            return shortcut;
        }

        /// <summary>
        /// Compares fullPath, ignoring case, with each entry's resolved target (the default) or
        /// with its own FullPath when pinned is false. The loop does not stop, so the last match
        /// wins: entries at 1 and 4 with the same target return index 4.
        /// </summary>
        private UIShortcut FindShortcut(string fullPath, out int index, bool pinned = true) {
            UIShortcut shortcut = null;
            index = -1;

            int i = 0;
            foreach (UIShortcut shortcutIterator in mshortcuts) {
                string path;
                if (pinned) {
                    path = shortcutIterator.ResolvedFullPath;
                }
                else {
                    path = shortcutIterator.FullPath;
                }
                if (0 == String.Compare(path, fullPath, StringComparison.OrdinalIgnoreCase)) {
                    shortcut = shortcutIterator;
                    index = i;
                }
                i++;
            }
            return shortcut;
        }
        #endregion SHELL HOOK helpers

        /// <summary>
        /// Runs on the dispatcher, queued by WindowMonitor_Events. Windows of this process, and two
        /// specific class and title combinations from a process file named Jalvaro.exe, are
        /// ignored.
        /// </summary>
        private void shellProcessMessage(IWindowInformation windowInformation, WindowAction e) {
            if (windowInformation.ProcessInfo.Process.Id == Process.GetCurrentProcess().Id) {
                return;
            }

            if ("Shell_TrayWnd" == windowInformation.ClassName &&
                0 == String.Compare("Desktop", windowInformation.Title, StringComparison.OrdinalIgnoreCase) &&
                0 == String.Compare(Path.GetFileName(windowInformation.ProcessInfo.FullPath), "Jalvaro.exe", StringComparison.OrdinalIgnoreCase)) {
                return;
            }

            if ("WindowsForms10.Window.0.app.0.378734a" == windowInformation.ClassName &&
                0 == String.Compare("", windowInformation.Title, StringComparison.OrdinalIgnoreCase) &&
                0 == String.Compare(Path.GetFileName(windowInformation.ProcessInfo.FullPath), "Jalvaro.exe", StringComparison.OrdinalIgnoreCase)) {
                return;
            }

            int index = 0;
            // The fixed title rules are tried first; only if none applies is the entry looked up
            // by the window's process path.
            UIShortcut shortcut = FindPreciseShortcut(windowInformation, out index);

            if (shortcut == null) {
                shortcut = FindShortcut(windowInformation.ProcessInfo.FullPath, out index);
            }

            if (shortcut != null) {
                switch (e) {
                    // A new or renamed window sets the tooltip to its title, or to the process
                    // name when the title is empty.
                    case WindowAction.CreatedWindow:
                        shortcut.ToolTip = !string.IsNullOrEmpty(windowInformation.Title) ? windowInformation.Title : windowInformation.ProcessInfo.Process.ProcessName;
                        shortcut.Add(windowInformation);
                        break;
                    case WindowAction.ClosedWindow:
                        shortcut.Remove(windowInformation);
                        // Once its last window closes, an unpinned entry is removed and the grid
                        // shrinks. A pinned entry stays, and its tooltip goes back to the link
                        // file name.
                        if (0 == shortcut.InstanceCount && !shortcut.IsPinned) {
                            mshortcuts.Remove(shortcut);
                            ReadLayout();
                        }
                        else {
                            shortcut.ToolTip = Path.GetFileNameWithoutExtension(shortcut.FullPath);
                        }
                        break;
                    case WindowAction.TitleChanged:
                        shortcut.ToolTip = !string.IsNullOrEmpty(windowInformation.Title) ? windowInformation.Title : windowInformation.ProcessInfo.Process.ProcessName;
                        break;
                }

                // Windows that close or change title without a matching entry are ignored.
                return;
            }

            // A new window with no matching entry gets a new unpinned entry keyed by its process
            // path, which later windows from the same executable then match.
            if (e == WindowAction.CreatedWindow) {
                shortcut = new UIShortcut(windowInformation.ProcessInfo.FullPath, false);
                shortcut.ToolTip = !string.IsNullOrEmpty(windowInformation.Title) ? windowInformation.Title : windowInformation.ProcessInfo.Process.ProcessName;
                shortcut.Add(windowInformation);

                mshortcuts.Add(shortcut);

                // The relayout is deferred until ApplicationIdle so the list view can generate the
                // new item's container; ReadLayout reads that container.
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new SendOrPostCallback(DoWindowListCallback), null);
            }
        }

        /// <summary>
        /// Each entry whose resolved path equals the activated window's process path, ignoring
        /// case, becomes foreground, and every other entry loses that state. Each button's bars are
        /// then resized to match.
        /// </summary>
        private void shellActivationMessage(IWindowInformation windowInformation) {
            int index = 0;
            foreach (UIShortcut shortcutIterator in mshortcuts) {
                if (0 == String.Compare(windowInformation.ProcessInfo.FullPath, shortcutIterator.ResolvedFullPath, StringComparison.OrdinalIgnoreCase)) {
                    shortcutIterator.IsForeground = true;
                }
                else {
                    shortcutIterator.IsForeground = false;
                }

                // index follows the collection order, which is the same as the container order.
                var listViewItem = (ListViewItem)listView.ItemContainerGenerator.ContainerFromIndex(index);
                var button = FindVisualChild<Button>(listViewItem);
                ResizeButtonLine(button);

                index++;
            }
        }

        /// <summary>
        /// Create, title-change and close events, plus activation, are queued to the dispatcher
        /// with their captured arguments; every other action is dropped. The collection and the
        /// buttons are therefore changed on the control's thread.
        /// </summary>
        private void WindowMonitor_Events(IntPtr hWnd, WindowAction action, IWindowInformation windowInformation) {
            switch (action) {
                case WindowAction.CreatedWindow:
                case WindowAction.TitleChanged:
                case WindowAction.ClosedWindow:
                    this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new SendOrPostCallback(delegate { shellProcessMessage(windowInformation, action); }), null);
                    break;
                case WindowAction.ActivatedWindow:
                    this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new SendOrPostCallback(delegate { shellActivationMessage(windowInformation); }), null);
                    break;
                default:
                    return;
            }
        }

        /// <summary>
        /// Enabling subscribes at most once because of the flag; disabling clears the flag and
        /// unsubscribes.
        /// </summary>
        private void EnableWindowMonitor(bool enable) {
            if (enable) {
                if (!bhookTask) {
                    bhookTask = true;
                    WindowMonitor.Events += WindowMonitor_Events;
                }
            }
            else {
                bhookTask = false;
                WindowMonitor.Events -= WindowMonitor_Events;
            }
        }

        /// <summary>
        /// Dispatcher callbacks with the SendOrPostCallback signature; arg is ignored, and each one
        /// just runs ReadLayout.
        /// </summary>
        private void DoSizeCallback(object arg) {
            ReadLayout();
        }

        private void DoWindowListCallback(object arg) {
            ReadLayout();
        }

        /// <summary>
        /// Applies the cached button size to every generated button, as both its size and its
        /// minimum size. It is called after ReadLayout swaps the two dimensions.
        /// </summary>
        private void UpdateShellControl() {
            for (var i = 0; i < mshortcuts.Count; i++) {
                var listViewItem = (ListViewItem)listView.ItemContainerGenerator.ContainerFromIndex(i);
                var button = FindVisualChild<Button>(listViewItem);
                button.Width = button.MinWidth = buttonWidth;
                button.Height = button.MinHeight = buttonHeight;
            }
        }

        /// <summary>
        /// Recomputes the grid so buttons fill the panel's thickness and the other dimension grows
        /// with the shortcut count. It also stores that other dimension in initialWidth or
        /// initialHeight, which the host reads through InitialWidth and InitialHeight. It always
        /// ends by asking the host to invalidate, so any change in the shortcut count must be
        /// followed by a call here.
        /// </summary>
        private void ReadLayout() {
            UIOrientation orientation = uiControlInfo.ControlGroup.Layout.Orientation;
            // The host turns the group's thickness into a content length in pixels; that length
            // becomes the grid's fixed dimension.
            double length = uiControlInfo.Components.GetContentLength(uiControlInfo.ControlGroup.Layout.Thickness);

            // The button size is measured only once, from the first container. If that container
            // is not generated yet, the size stays 0, and the Columns or Rows below become 0.
            if (mshortcuts.Count != 0 && 0.0 == buttonWidth) {
                var listViewItem = (ListViewItem)listView.ItemContainerGenerator.ContainerFromIndex(0);

                var button = FindVisualChild<Button>(listViewItem);
                if (null != button) {
                    buttonWidth = button.ActualWidth;
                    buttonHeight = button.ActualHeight;
                }
            }

            switch (orientation) {
                case UIOrientation.Vertical:
                    // In a vertical panel the button must be at least as wide as it is tall, so
                    // the sides are swapped and applied to every button.
                    if (buttonWidth < buttonHeight) {
                        double t = buttonWidth;
                        buttonWidth = buttonHeight;
                        buttonHeight = t;

                        this.UpdateShellControl();
                    }

                    // Example: length 100 and a 48×40 button give Columns = 100/48 = 2. Five
                    // entries then need ceil(5/2) = 3 rows, so initialHeight = 120 and the grid
                    // height is 118. Rows = 0 lets UniformGrid derive the rows itself.
                    initialWidth = itemsControlUniformGrid.Width = length;
                    itemsControlUniformGrid.Width -= 2;
                    itemsControlUniformGrid.Rows = 0;
                    itemsControlUniformGrid.Columns = (int)buttonWidth > 0 ? (int)initialWidth / (int)buttonWidth : 0;

                    if (0 == mshortcuts.Count) {
                        // An empty panel still reserves 40 pixels, so the host keeps a visible
                        // area.
                        initialHeight = itemsControlUniformGrid.Height = 40;
                        itemsControlUniformGrid.Height -= 2;
                    }
                    else {
                        double ColumnCount = Math.Floor(initialWidth / buttonWidth);
                        double RowCount = Math.Ceiling((double)mshortcuts.Count / ColumnCount);
                        initialHeight = itemsControlUniformGrid.Height = RowCount * buttonHeight;
                        itemsControlUniformGrid.Height -= 2;
                    }
                    break;

                case UIOrientation.Horizontal:
                    // In a horizontal panel the button must be at least as tall as it is wide.
                    if (buttonHeight < buttonWidth) {
                        double t = buttonWidth;
                        buttonWidth = buttonHeight;
                        buttonHeight = t;

                        this.UpdateShellControl();
                    }

                    // Example: length 100 and a 40×48 button give Rows = 2. Five entries need
                    // ceil(5/2) = 3 columns, so initialWidth = 120 and the grid width is 118.
                    initialHeight = itemsControlUniformGrid.Height = length;
                    itemsControlUniformGrid.Height -= 2;
                    itemsControlUniformGrid.Rows = (int)buttonHeight > 0 ? (int)initialHeight / (int)buttonHeight : 0;
                    itemsControlUniformGrid.Columns = 0;

                    if (0 == mshortcuts.Count) {
                        initialWidth = itemsControlUniformGrid.Width = 40;
                        itemsControlUniformGrid.Width -= 2;
                    }
                    else {
                        double RowCount = Math.Floor(initialHeight / buttonHeight);
                        double ColumnCount = Math.Ceiling((double)mshortcuts.Count / RowCount);
                        initialWidth = itemsControlUniformGrid.Width = ColumnCount * buttonWidth;
                        itemsControlUniformGrid.Width -= 2;
                    }
                    break;
            }

            // The docking edge decides which side the bars hug, with a 3-pixel margin on the
            // bottom bar. Bottom, and any value not listed, uses the default case.
            Edge edge = uiControlInfo.ControlGroup.Layout.Edge;
            HorizontalAlignment innerBarHorizontalAlignment;
            VerticalAlignment innerBarVerticalAlignment;
            Thickness innerBarMargin;
            switch (edge) {
                case Edge.Left:
                    innerBarHorizontalAlignment = HorizontalAlignment.Left;
                    innerBarVerticalAlignment = VerticalAlignment.Center;
                    innerBarMargin = new Thickness(3, 0, 0, 0);
                    break;
                case Edge.Top:
                    innerBarHorizontalAlignment = HorizontalAlignment.Center;
                    innerBarVerticalAlignment = VerticalAlignment.Top;
                    innerBarMargin = new Thickness(0, 3, 0, 0);
                    break;
                case Edge.Right:
                    innerBarHorizontalAlignment = HorizontalAlignment.Right;
                    innerBarVerticalAlignment = VerticalAlignment.Center;
                    innerBarMargin = new Thickness(0, 0, 3, 0);
                    break;
                default:
                    innerBarHorizontalAlignment = HorizontalAlignment.Center;
                    innerBarVerticalAlignment = VerticalAlignment.Bottom;
                    innerBarMargin = new Thickness(0, 0, 0, 3);
                    break;
            }

            for (var i = 0; i < mshortcuts.Count; i++) {
                var listViewItem = (ListViewItem)listView.ItemContainerGenerator.ContainerFromIndex(i);
                var button = FindVisualChild<Button>(listViewItem);
                ResizeButtonLine(button);

                // A failed bar lookup or a null button for one item is swallowed, so the remaining
                // items are still styled.
                try {
                    Rectangle barTopRectangle = (Rectangle)button.FindName("innerBarTop");
                    Rectangle barBottomRectangle = (Rectangle)button.FindName("innerBarBottom");

                    barTopRectangle.HorizontalAlignment = barBottomRectangle.HorizontalAlignment = innerBarHorizontalAlignment;
                    barTopRectangle.VerticalAlignment = barBottomRectangle.VerticalAlignment = innerBarVerticalAlignment;
                    barBottomRectangle.Margin = innerBarMargin;
                }
                catch {
                }
            }

            // Invalidate comes last so the host reads the InitialWidth and InitialHeight computed
            // above.
            m_currentOrientation = uiControlInfo.ControlGroup.Layout.Orientation;
            uiControlInfo.ControlHost.Invalidate();
        }

        #region Help with ".lnk" files

        /// <summary>
        /// Every file except desktop.ini (compared ignoring case) becomes a pinned entry in the
        /// order GetFiles returns them; this pass applies no .lnk filter. Its tooltip is the file
        /// name without its extension.
        /// </summary>
        private void LoadJumpList(string path) {
            string[] files = Directory.GetFiles(path);

            foreach (string file in files) {
                if (0 != String.Compare(Path.GetFileName(file), "desktop.ini", StringComparison.OrdinalIgnoreCase)) {
                    UIShortcut shortcut = new UIShortcut(file, true);
                    try {
                        shortcut.ToolTip = Path.GetFileNameWithoutExtension(file);
                    }
                    catch { }
                    try {
                        mshortcuts.Add(shortcut);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// The watcher's events arrive on another thread, so each is re-posted to the dispatcher
        /// and handled there.
        /// </summary>
        private void _fileSystemWatcher_Changed(object sender, FileSystemEventArgs e) {
            if (!this.CheckAccess()) {
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new System.Threading.SendOrPostCallback(delegate { this._fileSystemWatcher_Changed(sender, e); }), null);
                return;
            }

            try {
                int pIndex;

                switch (e.ChangeType) {
                    case WatcherChangeTypes.Created:
                        // A new link whose target already has an entry, such as a running unpinned
                        // program, turns that entry into a pinned one instead of adding a
                        // duplicate.
                        string path = UIShortcut.Resolve(e.FullPath);
                        UIShortcut shortcutOld = FindShortcut(path, out pIndex);
                        if (null != shortcutOld) {
                            shortcutOld.IsPinned = true;
                            shortcutOld.ResolvedFullPath = path;
                            shortcutOld.FullPath = e.FullPath;
                        }
                        else {
                            mshortcuts.Add(new UIShortcut(e.FullPath, true));

                            // The relayout is deferred for the same reason as in
                            // shellProcessMessage: the new container must exist before ReadLayout
                            // reads it.
                            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new SendOrPostCallback(DoWindowListCallback2), null);
                        }
                        break;

                    case WatcherChangeTypes.Deleted:
                        // A deleted link is matched by its own path (pinned false). A running
                        // entry stays as an unpinned one keyed by its target; an idle entry is
                        // removed.
                        UIShortcut shortcut = FindShortcut(e.FullPath, out pIndex, false);
                        if (null != shortcut) {
                            if (shortcut.IsRunning) {
                                shortcut.IsPinned = false;
                                shortcut.FullPath = shortcut.ResolvedFullPath;
                            }
                            else {
                                mshortcuts.Remove(shortcut);
                                ReadLayout();
                            }
                        }
                        break;

                    case WatcherChangeTypes.Changed:
                        // A modified link is matched by its newly resolved target, so it updates
                        // an entry only if some entry already resolves there.
                        string pathNew = UIShortcut.Resolve(e.FullPath);
                        UIShortcut shortcutNew = FindShortcut(pathNew, out pIndex);
                        if (null != shortcutNew) {
                            shortcutNew.ResolvedFullPath = pathNew;
                            shortcutNew.FullPath = e.FullPath;

                            shortcutNew.Update();
                        }
                        break;
                }

            }
            catch { }
        }

        private void DoWindowListCallback2(object arg) {
            ReadLayout();
        }
        #endregion
        #endregion

        #region IPlugin Members

        /// <summary>
        /// Returns null for any data; Pause and Resume below do nothing.
        /// </summary>
        public object Message(object data) {
            return null;
        }

        public void Pause() {
        }

        public void Resume() {
        }
        #endregion

        #region IDisposable Members

        /// <summary>
        /// Unhooks the window monitor, the component events, size tracking and the folder watcher.
        /// </summary>
        public void Dispose() {
            EnableWindowMonitor(false);
            uiControlInfo.Components.Events -= OnUIComponentEvent;

            this.SizeChanged -= ShortcutsControl_SizeChanged;
            if (fileSystemWatcher != null) {
                fileSystemWatcher.Created -= _fileSystemWatcher_Changed;
                fileSystemWatcher.Deleted -= _fileSystemWatcher_Changed;
                fileSystemWatcher.Changed -= _fileSystemWatcher_Changed;
                fileSystemWatcher.Dispose();
                // Set to null so the watcher block is skipped if Dispose runs again.
                fileSystemWatcher = null;
            }
        }

        #endregion
    }
}
