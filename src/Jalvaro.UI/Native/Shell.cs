/*
 * Wraps Windows shell and process calls for a shell-like UI: per-user file associations in the
 * registry, icons from the system image list, finding the desktop's shell view and icon list,
 * hiding and restoring the taskbar, taskbar commands and simulated key presses, and reading a
 * process's package identity and AUMID. Every member is static. ShowTaskbar saves the taskbar's
 * appbar state, extended style and layered attributes in static fields on hide and puts them back
 * on the next show. The desktop lookups chain: GetDesktopListViewHwnd calls
 * GetDesktopShellViewWin, which starts from GetProgramManagerWindow. The package and AUMID queries
 * ask for a size first and retry with a buffer of that size.
 */
using System;
using System.Diagnostics;
using System.Text;
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace Native
{
    public static class Shell
    {

        #region VARIABLES
        
        /// <summary>
        /// File attribute masks. GetIcon passes zero attributes and does not set
        /// SHGFI_USEFILEATTRIBUTES, so these do not affect its lookup.
        /// </summary>
        private const uint FILE_ATTRIBUTE_READONLY = 0x00000001;
        private const uint FILE_ATTRIBUTE_HIDDEN = 0x00000002;
        private const uint FILE_ATTRIBUTE_SYSTEM = 0x00000004;
        private const uint FILE_ATTRIBUTE_DIRECTORY = 0x00000010;
        private const uint FILE_ATTRIBUTE_ARCHIVE = 0x00000020;
        private const uint FILE_ATTRIBUTE_DEVICE = 0x00000040;
        private const uint FILE_ATTRIBUTE_NORMAL = 0x00000080;
        private const uint FILE_ATTRIBUTE_TEMPORARY = 0x00000100;
        private const uint FILE_ATTRIBUTE_SPARSE_FILE = 0x00000200;
        private const uint FILE_ATTRIBUTE_REPARSE_POINT = 0x00000400;
        private const uint FILE_ATTRIBUTE_COMPRESSED = 0x00000800;
        private const uint FILE_ATTRIBUTE_OFFLINE = 0x00001000;
        private const uint FILE_ATTRIBUTE_NOT_CONTENT_INDEXED = 0x00002000;
        private const uint FILE_ATTRIBUTE_ENCRYPTED = 0x00004000;
        private const uint FILE_ATTRIBUTE_VIRTUAL = 0x00010000;
        /// <summary>
        /// Flags for SHGetFileInfo. SHGFI_LARGEICON is zero, so choosing a large icon just leaves
        /// out the small bit: small gives 0x4000 | 0x1 = 0x4001, large gives 0x4000.
        /// </summary>
        private const uint SHGFI_ICON = 0x000000100;     // get icon
        private const uint SHGFI_DISPLAYNAME = 0x000000200;     // get display name
        private const uint SHGFI_TYPENAME = 0x000000400;     // get type name
        private const uint SHGFI_ATTRIBUTES = 0x000000800;     // get attributes
        private const uint SHGFI_ICONLOCATION = 0x000001000;     // get icon location
        private const uint SHGFI_EXETYPE = 0x000002000;     // return exe type
        private const uint SHGFI_SYSICONINDEX = 0x000004000;     // get system icon index
        private const uint SHGFI_LINKOVERLAY = 0x000008000;     // put a link overlay on icon
        private const uint SHGFI_SELECTED = 0x000010000;     // show icon in selected state
        private const uint SHGFI_ATTR_SPECIFIED = 0x000020000;     // get only specified attributes
        private const uint SHGFI_LARGEICON = 0x000000000;     // get large icon
        private const uint SHGFI_SMALLICON = 0x000000001;     // get small icon
        private const uint SHGFI_OPENICON = 0x000000002;     // get open icon
        private const uint SHGFI_SHELLICONSIZE = 0x000000004;     // get shell size icon
        private const uint SHGFI_PIDL = 0x000000008;     // pszPath is a pidl
        private const uint SHGFI_USEFILEATTRIBUTES = 0x000000010;
        /// <summary>
        /// Drawing flags for ImageList_GetIcon. Several share a value (BLEND25 and FOCUS are both
        /// 2; BLEND50, SELECTED and BLEND are all 4), so they cannot be told apart once combined.
        /// </summary>
        private const uint ILD_NORMAL = 0x00000000;
        private const uint ILD_TRANSPARENT = 0x00000001;
        private const uint ILD_BLEND25 = 0x00000002;
        private const uint ILD_FOCUS = 0x00000002;
        private const uint ILD_BLEND50 = 0x00000004;
        private const uint ILD_SELECTED = 0x00000004;
        private const uint ILD_BLEND = 0x00000004;
        private const uint ILD_MASK = 0x00000010;
        private const uint ILD_IMAGE = 0x00000020;
        private const uint ILD_ROP = 0x00000040;
        private const uint ILD_OVERLAYMASK = 0x00000F00;
        private const uint ILD_PRESERVEALPHA = 0x00001000;
        private const uint ILD_SCALE = 0x00002000;
        private const uint ILD_DPISCALE = 0x00004000;
        private const uint ILD_ASYNC = 0x00008000;

        /// <summary>
        /// Appbar messages for SHAppBarMessage. ShowTaskbar uses ABM_GETSTATE to read the taskbar's
        /// state and ABM_SETSTATE to change or restore it. ABS_AUTOHIDE and ABS_ALWAYSONTOP are the
        /// bits that state holds.
        /// </summary>
        public const uint ABM_NEW = 0x00000000;
        public const uint ABM_REMOVE = 0x00000001;
        public const uint ABM_QUERYPOS = 0x00000002;
        public const uint ABM_SETPOS = 0x00000003;
        public const uint ABM_GETSTATE = 0x00000004;
        public const uint ABM_GETTASKBARPOS = 0x00000005;
        public const uint ABM_ACTIVATE = 0x00000006;
        public const uint ABM_GETAUTOHIDEBAR = 0x00000007;
        public const uint ABM_SETAUTOHIDEBAR = 0x00000008;
        public const uint ABM_WINDOWPOSCHANGED = 0x00000009;
        public const uint ABM_SETSTATE = 0x0000000a;
        public const uint ABM_GETAUTOHIDEBAREX = 0x0000000b;
        public const uint ABM_SETAUTOHIDEBAREX = 0x0000000c;
        public const int ABN_STATECHANGE = 0;
        public const int ABN_POSCHANGED = 1;
        public const int ABN_FULLSCREENAPP = 2;
        public const int ABN_WINDOWARRANGE = 3;
        public const uint ABS_AUTOHIDE = 0x0000001;
        public const uint ABS_ALWAYSONTOP = 0x0000002;

        /// <summary>
        /// Values ShowTaskbar(false) captures and ShowTaskbar(true) writes back. They are only
        /// meaningful while taskBarHidden is true, and they are shared by the whole process, not
        /// stored per taskbar window.
        /// </summary>
        private static uint originalAutoHideBar = 0;
        private static int originalBarWindowStyle = 0;
        private static byte originalBarLayeredWindowByte = 0;
        private static uint originalBarLayeredWindowStyle = 0;
        private static bool taskBarHidden = false;

        /// <summary>
        /// isToggledStart flips on each ShowStartMenu call. _areDeskTopIconsVisible backs
        /// AreDeskTopIconsVisible and is false until ShowDesktopIcons first runs.
        /// </summary>
        private static bool isToggledStart;
        private static bool _areDeskTopIconsVisible;
        #endregion

        #region WINAPI

        /// <summary>
        /// Called with zero flags and null items after association keys change, so the shell
        /// refreshes its view of file types.
        /// </summary>
        [DllImport("Shell32.dll", EntryPoint = "SHChangeNotify", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern void SHChangeNotify(uint wEventId, uint uFlags, IntPtr dwItem1, IntPtr dwItem2);

        [DllImport("comctl32.dll", SetLastError = true)]
        public static extern IntPtr ImageList_GetIcon(IntPtr himl, int i, uint flags);

        /// <summary>
        /// The return value is used as an image-list handle because GetIcon passes
        /// SHGFI_SYSICONINDEX. cbFileInfo must be the marshaled size of SHFILEINFO.
        /// </summary>
        [DllImport("shell32")]
        static extern IntPtr SHGetFileInfo(string pszPath,
                                               uint dwFileAttributes,
                                               ref SHFILEINFO psfi,
                                               uint cbFileInfo,
                                               uint uFlags);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool DestroyIcon(IntPtr hIcon);

        /// <summary>
        /// SHAppBarMessage reads cbSize, so every caller sets it to Marshal.SizeOf of this struct
        /// before sending.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct APPBARDATA
        {
            public int cbSize;
            public IntPtr hWnd;
            public uint uCallbackMessage;
            public uint uEdge;
            public User32.RECT rc;
            public IntPtr lParam;
        }

        [DllImport("Shell32.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern uint SHAppBarMessage(uint dwMessage, ref APPBARDATA pData);

        #region WINDOW_DESKTOP
        /// <summary>
        /// Its handle is the parent ShellView's fallback search uses for top-level WorkerW windows.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr GetDesktopWindow();

        [DllImport("user32.dll")]
        public static extern IntPtr GetShellWindow();
        #endregion

        /// <summary>
        /// Bound by ordinal, not by name. ShowTaskView calls it and ignores the result.
        /// </summary>
        [DllImport("dwmapi.dll", SetLastError = true, EntryPoint = "#105")]
        internal static extern bool ToggleTaskSwitching();

        #endregion

        #region ENUMERATIONS
        /// <summary>
        /// Commands for TaskBarCommands
        /// </summary>
        public enum TaskBarCommands : uint
        {

            /// <summary>
            /// Each value is posted unchanged as the command id in TaskBarCommand's message to the
            /// taskbar window.
            /// </summary>
            DisplayStartupMenu = 0x0131,
            DisplayRunDialog = 0x0191,
            DisplayLogoffDialog = 0x0192,
            ArrangeCascade = 0x0193,
            ArrangeTileHorizontally = 0x0194,
            ArrangeTileVertically = 0x0195,
            ShowDesktop = 0x0197,
            ShowDateTimeDialog = 0x0198,
            ShowTaskbarProperties = 0x019D,
            MinAll = 0x019f,
            MaxAll = 0x01A0,
            ShowDesktop2 = 0x01A3,
            ShowTaskManager = 0x01A4,
            TaskaBrCustomizeNotify = 0x01A5,
            LockTaskbar = 0x01A8,
            HelpAndSuppCenter = 0x01F7,
            ControlPanel = 0x01F9,
            TurnOffCompDialog = 0x01FA,
            PrintersAndFaxesDialog = 0x01FE,
            FindFilesDialog = 0xA05D,
            FindComputers = 0xA05E,
        };

        #endregion

        /// <summary>
        /// Creates (or replaces) a file association in the Registry.
        /// </summary>
        /// <param name="company">The Application Company</param>
        /// <param name="extension">File Extension to associate</param>
        /// <param name="openWith">Executable path that shold open the file</param>
        /// <param name="openWithArgument">Command line argument to open the file with the executable (usually none)</param>
        public static void SetFileAssociation(String company, String extension, String openWith, String openWithArgument = null)
        {
            // With no argument the command becomes the path plus a trailing space, for example
            // "app.exe ".
            if (openWithArgument == null)
                openWithArgument = String.Empty;

            // The ProgID is "company.extension", for example "Foo" and "bar" give "Foo.bar".
            // DeleteFileAssociation builds the same name to remove the key.
            string progID = String.Format("{0}.{1}", company, extension);

            // Registry.SetValue needs a full key name starting with a root hive: the current user's,
            // where DeleteFileAssociation removes them.
            String fileType = String.Format(@"HKEY_CURRENT_USER\Software\Classes\{0}\shell\open\command", progID);
            // Writes the default value of the open command key, creating any missing keys along
            // the path.
            Registry.SetValue(fileType, null, String.Format("{0} {1}", openWith, openWithArgument));

            string openExtension = String.Format(@"HKEY_CURRENT_USER\SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\FileExts\.{0}\OpenWithProgids", extension);
            // Reads the default value of the per-user Explorer key for the extension. The result
            // is null if the key or value is absent.
            string extensionValue = Registry.GetValue(openExtension, null, null) as string;

            // The value is rewritten, and the shell notified, only when it differs from the
            // ProgID, so a call that repeats an existing association changes nothing.
            if (String.IsNullOrEmpty(extensionValue) || extensionValue != progID)
            {
                Registry.SetValue(openExtension, null, progID);
                Shell.SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);
            }
        }


        /// <summary>
        /// Deletes a file association in the registry.
        /// </summary>
        /// <param name="company">Appplication company</param>
        /// <param name="extension">Extension for the file EX. txt for a .txt file</param>
        public static void DeleteFileAssociation(String company, String extension)
        {
            // Each deletion is tried on its own, so a missing ProgID key does not stop the
            // Explorer key from being removed. The shell is notified only if at least one delete
            // succeeded.
            bool updated = false;

            try
            {
                // Removes the whole ProgID tree, including the shell\open\command key
                // SetFileAssociation wrote.
                Registry.CurrentUser.DeleteSubKeyTree(string.Format(@"Software\Classes\{0}.{1}", company, extension));
                updated = true;
            }
            catch { }


            try
            {
                // Deletes the entire per-user FileExts key for the extension, not just
                // OpenWithProgids, so any other per-user settings stored under it go too.
                Registry.CurrentUser.DeleteSubKeyTree(String.Format(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\FileExts\.{0}", extension));
                updated = true;
            }
            catch { }


            if (updated)
                Shell.SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);
        }




        /// <summary>
        /// Marshaled in place as SHGetFileInfo's output. Its field order and the fixed string sizes
        /// of 260 and 80 characters set the size GetIcon passes as cbFileInfo.
        /// </summary>
        private struct SHFILEINFO
        {
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;
            [MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 260)] public string szDisplayName;
            [MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 80)] public string szTypeName;
        };

        public static IntPtr GetIcon(string path, bool smallIcon = true)
        {
            uint fileAttributes = 0;
            // Asks for the system image list and the icon's index in it, not for an icon handle
            // directly.
            uint flags = SHGFI_SYSICONINDEX | (smallIcon ? SHGFI_SMALLICON : SHGFI_LARGEICON);
            SHFILEINFO shellInfo = new SHFILEINFO();
            //the interpocess handle to access the requested icon image list
            IntPtr imageList = SHGetFileInfo(path, fileAttributes, ref shellInfo, (uint)Marshal.SizeOf(shellInfo), flags);
            // smallIcon picks the small or the large system image list above. The returned HICON is
            // owned by the caller and must be freed with DestroyIcon.
            return ImageList_GetIcon(imageList, shellInfo.iIcon, ILD_TRANSPARENT);
        }

        /// <summary>
        /// Gets the Program Manager Shell Window HWND
        /// </summary>
        /// <returns></returns>
        public static IntPtr GetProgramManagerWindow()
        {
            // Finds the top-level window by class and title. The result is zero when no such
            // window exists.
            return User32.FindWindow("Progman", "Program Manager");
        }

        /// <summary>
        /// Gets the Desktop Shell HWND
        /// </summary>
        /// <returns></returns>
        public static IntPtr GetDesktopShellViewWin()
        {
            // Stays zero when Program Manager is not found, and callers receive that zero.
            IntPtr _ret = IntPtr.Zero;
            var pmw = GetProgramManagerWindow();
            //Get Shell Window from Program Manager Win
            if (IntPtr.Zero != pmw)
            {
                // The shell view is usually a direct child of Program Manager.
                _ret = User32.FindWindowEx(pmw, IntPtr.Zero, "SHELLDLL_DefView", "");

                if (IntPtr.Zero == _ret)//Alternate method if previous fails
                {
                    // Fallback: when the view is hosted elsewhere, the top-level WorkerW windows
                    // under the desktop window are searched for a SHELLDLL_DefView child.
                    var dWnd = GetDesktopWindow();
                    IntPtr workerW = IntPtr.Zero;

                    do
                    {
                        // Passing the previous WorkerW as the child-after argument moves to the
                        // next sibling on each pass. The loop stops when a view is found or no
                        // WorkerW remains.
                        workerW = User32.FindWindowEx(dWnd, workerW, "WorkerW", "");
                        _ret = User32.FindWindowEx(workerW, IntPtr.Zero, "SHELLDLL_DefView", "");
                    } while (_ret == IntPtr.Zero && workerW != IntPtr.Zero);
                }
            }

            return _ret;
        }

        /// <summary>
        /// Gets the Listview HWND containing the desktop icons.
        /// </summary>
        /// <returns></returns>
        public static IntPtr GetDesktopListViewHwnd()
        {//get the Desktop View
            // Any zero handle from the shell view lookup is passed on unchecked as the parent for
            // the list view search.
            var hDesktopView = GetDesktopShellViewWin();
            //Get the ListView Desktop Window-- for icons
            hDesktopView = User32.FindWindowEx(hDesktopView, IntPtr.Zero, "SysListView32", null);
            return hDesktopView;
        }


        /// <summary>
        /// Shows or hides the Windows Taskbar
        /// </summary>
        /// <param name="show">Set to true to show the taskbar, false to hide the taskbar</param>
        public static void ShowTaskbar(bool show)
        {
            // The taskbar is found by class name on every call. Nothing here checks for a zero
            // handle.
            IntPtr windowHandle = User32.FindWindow("Shell_TrayWnd", "");
            if (show)
            {
                // Restores only after a hide made through this class, so a show without a prior
                // hide leaves the taskbar untouched.
                if (taskBarHidden)
                {
                    uint colorKey;
                    byte alpha;
                    uint flags;
                    // Only the current color key is kept. Alpha and flags are replaced by the
                    // values saved during the hide.
                    User32.GetLayeredWindowAttributes(windowHandle, out colorKey,
                        out alpha, out flags);
                    User32.SetLayeredWindowAttributes(windowHandle, colorKey,
                        originalBarLayeredWindowByte, originalBarLayeredWindowStyle);
                    // Removing the layered style that the hide added comes after the alpha
                    // restore, so the bar is already opaque when the style returns to its saved
                    // value.
                    User32.SetWindowLong(windowHandle, (int)User32.WindowLongFlags.GWL_EXSTYLE, originalBarWindowStyle);
                    APPBARDATA appBarData = new APPBARDATA();
                    appBarData.cbSize = Marshal.SizeOf(appBarData);
                    appBarData.lParam = (IntPtr)originalAutoHideBar;
                    // Puts back the auto-hide and always-on-top bits captured by ABM_GETSTATE.
                    SHAppBarMessage(Shell.ABM_SETSTATE, ref appBarData);
                    taskBarHidden = false;
                }
            }
            else
            {
                // Guarding on the flag stops a second hide from overwriting the saved originals
                // with the already hidden state.
                if (!taskBarHidden)
                {
                    Shell.APPBARDATA appBarData = new Shell.APPBARDATA();
                    appBarData.cbSize = Marshal.SizeOf(appBarData);
                    // The returned auto-hide/always-on-top state is saved for ShowTaskbar(true).
                    originalAutoHideBar = Shell.SHAppBarMessage(Shell.ABM_GETSTATE, ref appBarData);
                    originalBarWindowStyle = User32.GetWindowLong(windowHandle, (int)User32.WindowLongFlags.GWL_EXSTYLE);
                    // Switching to auto-hide releases the screen area the taskbar reserves, in
                    // addition to making it invisible.
                    appBarData.lParam = (IntPtr)User32.AppBarStates.AutoHide;
                    SHAppBarMessage(Shell.ABM_SETSTATE, ref appBarData);
                    // Layered attributes only apply once WS_EX_LAYERED is set, so the style is
                    // added before they are read and changed.
                    User32.SetWindowLong(windowHandle, (int)User32.WindowLongFlags.GWL_EXSTYLE, originalBarWindowStyle | (int)User32.WindowLongStyles.WS_EX_LAYERED);
                    uint colorKey;
                    User32.GetLayeredWindowAttributes(windowHandle, out colorKey,
                        out originalBarLayeredWindowByte, out originalBarLayeredWindowStyle);
                    // Alpha 0 with LWA_ALPHA makes the bar fully transparent. The previous flags
                    // are kept in the combined value.
                    User32.SetLayeredWindowAttributes(windowHandle, colorKey, 0, originalBarLayeredWindowStyle | (uint)User32.LayeredWindowAttributes.LWA_ALPHA);
                    taskBarHidden = true;
                }
            }
        }

        /// <summary>
        /// Gets whether the Windows desktop icons were last set to be shown.
        /// </summary>
        public static bool AreDeskTopIconsVisible
        {
            // Reports the last value passed to ShowDesktopIcons, not the list view's actual
            // visibility.
            get { return _areDeskTopIconsVisible; }
            private set { _areDeskTopIconsVisible = value; }
        }

        public static void ShowDesktopIcons(bool show)
        {
            // The flag is stored before the window lookup, so it changes even if no icon view is
            // found.
            AreDeskTopIconsVisible = show;
            IntPtr hDesktopIconsView = GetDesktopListViewHwnd();
            // The async call does not wait on the explorer thread.
            User32.ShowWindowAsync(hDesktopIconsView, (show ? User32.SW_SHOW : User32.SW_HIDE)); // Hide or Show DesktopIcons 
        }

        public static void ShowStartMenu()
        {
            // The flag counts calls rather than reading the menu's real state. Odd calls press the
            // Windows key and even calls press Escape, so a menu closed by other means shifts the
            // pairing.
            isToggledStart = !isToggledStart;
            if (isToggledStart)
            {
                // Each key is pressed and released before the next, giving one complete keystroke.
                User32.Keyboard.KeyDown((byte)User32.Keyboard.VirtualKeyStates.VK_LWIN);
                User32.Keyboard.KeyUp((byte)User32.Keyboard.VirtualKeyStates.VK_LWIN);
            }
            else
            {
                User32.Keyboard.KeyDown((byte)User32.Keyboard.VirtualKeyStates.VK_ESCAPE);
                User32.Keyboard.KeyUp((byte)User32.Keyboard.VirtualKeyStates.VK_ESCAPE);
            }
        }

        public static void ShowSearch()
        {
        }

        public static void ShowTaskView()
        {
            ToggleTaskSwitching();
        }

        public static void ShowActionCenter()
        {
            // Both keys go down before either comes up, so the input is the Windows+A chord rather
            // than two separate presses.
            User32.Keyboard.KeyDown((byte)User32.Keyboard.VirtualKeyStates.VK_LWIN);
            User32.Keyboard.KeyDown((byte)User32.Keyboard.VirtualKeyStates.VK_A);
            User32.Keyboard.KeyUp((byte)User32.Keyboard.VirtualKeyStates.VK_LWIN);
            User32.Keyboard.KeyUp((byte)User32.Keyboard.VirtualKeyStates.VK_A);
        }

        public static void TaskBarCommand(TaskBarCommands command)
        {
            IntPtr windowHandle = User32.FindWindow("Shell_TrayWnd", "");
            // Posting returns without waiting for the taskbar to handle the command. The wParam is
            // built by User32.MakeParam from the command id and zero.
            User32.PostMessage(windowHandle, User32.Command, (IntPtr)User32.MakeParam((int)command, 0), IntPtr.Zero);
        }

        [StructLayout(LayoutKind.Explicit)]
        public struct PACKAGE_VERSION
        {
            /// <summary>
            /// Version overlaps the four 16-bit fields. On little-endian Windows, a Version of
            /// 0x0001000200030004 reads as Major 1, Minor 2, Build 3, Revision 4.
            /// </summary>
            [FieldOffset(0)]
            public UInt64 Version;
            [FieldOffset(0)]
            public UInt16 Revision;
            [FieldOffset(2)]
            public UInt16 Build;
            [FieldOffset(4)]
            public UInt16 Minor;
            [FieldOffset(6)]
            public UInt16 Major;
        };
        /// <summary>
        /// Filled by copying the start of GetPackageId's buffer. name, publisher, resourceId and
        /// publisherId are pointers read from that buffer.
        /// </summary>
        public struct PACKAGE_ID
        {
            UInt32 reserved;
            UInt32 processorArchitecture;
            PACKAGE_VERSION version;
            public IntPtr name;
            public IntPtr publisher;
            public IntPtr resourceId;
            public IntPtr publisherId;
        };

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern Int32 GetPackageId(IntPtr hProcess, ref Int32 pBufferLength, IntPtr pBuffer);

        /// <summary>
        /// Detects if a process is being run as a Windows Store Process
        /// </summary>
        /// <param name="hProcess"></param>
        /// <returns></returns>
        public static bool GetPackageId(IntPtr hProcess)
        {
            // The first call passes length zero and no buffer only to learn the size needed.
            int pLength = 0;

            int err;
            err = GetPackageId(hProcess, ref pLength, IntPtr.Zero);
            // A return of 122 with the length written back means a buffer of pLength bytes is
            // needed. Any other code skips to returning false.
            if (122 == err)
            {
                var pBuffer = Marshal.AllocHGlobal(pLength);
                try
                {
                    // True means the process has a package identity. Every other result, including
                    // an exception while reading the structure, ends in false.
                    err = GetPackageId(hProcess, ref pLength, pBuffer);
                    if (0 == err)
                    {
                        PACKAGE_ID id = (PACKAGE_ID)Marshal.PtrToStructure(pBuffer, typeof(PACKAGE_ID));
                        Marshal.PtrToStringUni(id.name);
                        
                        return true;
                    }
                }
                catch { }
                finally
                {
                    // The buffer is freed on every path, including the early return of true.
                    Marshal.FreeHGlobal(pBuffer);
                }
            }

            return false;
        }

        [DllImport("Kernel32.dll", SetLastError = true)]
        internal static extern Int32 GetApplicationUserModelId(IntPtr hProcess,
                                                                                     ref UInt32 applicationUserModelIDLength,
                                                                                    [MarshalAs(UnmanagedType.LPWStr)] StringBuilder applicationUserModelID);

        /// <summary>
        /// Get an applications AUMID
        /// </summary>
        /// <param name="process"></param>
        /// <returns></returns>
        public static string GetAppUserModelId(Process process)
        {
            string aumid = string.Empty;
            // Windows 6.2 (8) and later qualify, Windows 10 included; older systems return an
            // empty string.
            if (Environment.OSVersion.Version >= new Version(6, 2))
            {
                // Opening the process for limited query rights is enough for the AUMID call.
                var hProcess = IntPtr.Zero;
                try
                {
                    // The process id comes from process.Handle. An exception from that, for
                    // example for a process that has exited, returns the empty string.
                    hProcess = User32.OpenProcess(
                           User32.ProcessAccessFlags.QueryLimitedInformation,
                           false, User32.GetProcessId(process.Handle));
                }
                catch
                {
                    // The empty string means there is no AUMID, the same result as an older system
                    // or a failed query.
                    return aumid;
                }

                UInt32 applicationUserModelIDLength;
                StringBuilder applicationName;
                int err;
                if (IntPtr.Zero != hProcess)
                {
                    // The first attempt uses a 130-character buffer. Most results fit, so the
                    // retry below is rarely needed.
                    const int AppUserModelIDMaxLength = 130;
                    applicationUserModelIDLength = AppUserModelIDMaxLength;
                    applicationName = new StringBuilder((Int32)applicationUserModelIDLength);

                    err = GetApplicationUserModelId(hProcess, ref applicationUserModelIDLength, applicationName);
                    if (0 == err)
                    {
                        aumid = applicationName.ToString();
                    }
                    else if (122 == err)
                    {
                        // After a 122 return the length holds the size needed, so the builder is
                        // rebuilt at that size and the call is repeated once.
                        applicationName = new StringBuilder((Int32)applicationUserModelIDLength);
                        err = GetApplicationUserModelId(hProcess, ref applicationUserModelIDLength, applicationName);
                        if (0 == err)
                        {
                            aumid = applicationName.ToString();
                        }
                    }
                    // Closed after either attempt, once the handle has been opened successfully.
                    User32.CloseHandle(hProcess);
                }
            }

            return aumid;
        }
    }
}
