using Jalvaro;
using Jalvaro.UI;
using System;
using System.Runtime.InteropServices;

namespace Native
{
    public static class DWM
    {
        public const Int32 WM_DWMCOMPOSITIONCHANGED = 0x031E;

        public const uint DWM_TNP_RECTDESTINATION = 0x00000001;
        public const uint DWM_TNP_RECTSOURCE = 0x00000002;
        public const uint DWM_TNP_OPACITY = 0x00000004;
        public const uint DWM_TNP_VISIBLE = 0x00000008;
        public const uint DWM_TNP_SOURCECLIENTAREAONLY = 0x00000010;

        public const uint DWM_BB_ENABLE = 0x00000001;       // fEnable has been specified
        public const uint DWM_BB_BLURREGION = 0x00000002;   // hRgnBlur has been specified
        public const uint DWM_BB_TRANSITIONONMAXIMIZED = 0x00000004;   // fTransitionOnMaximized has been specified

        [DllImport("dwmapi.dll", EntryPoint = "DwmIsCompositionEnabled")]
        public static extern int DwmIsCompositionEnabled(ref bool isEnabled);
        [DllImport("dwmapi.dll", EntryPoint = "DwmExtendFrameIntoClientArea")]
        public static extern int DwmExtendFrameIntoClientArea(IntPtr hWnd, ref User32.MARGINS pMargins);
        [DllImport("dwmapi.dll", EntryPoint = "DwmEnableBlurBehindWindow")]
        public static extern int DwmEnableBlurBehindWindow(IntPtr hWnd, ref DWM_BLURBEHIND pBlurBehind);
        [DllImport("dwmapi.dll", EntryPoint = "DwmEnableComposition")]
        public static extern int DwmEnableComposition(bool bEnable);
        [DllImport("dwmapi.dll", EntryPoint = "DwmGetColorizationColor")]
        public static extern int DwmGetColorizationColor(out int pcrColorization, [MarshalAs(UnmanagedType.Bool)] out bool pfOpaqueBlend);
        [DllImport("dwmapi.dll", EntryPoint = "DwmRegisterThumbnail")]
        public static extern int DwmRegisterThumbnail(IntPtr dest, IntPtr source, out IntPtr thumb);
        [DllImport("dwmapi.dll", EntryPoint = "DwmUnregisterThumbnail")]
        public static extern int DwmUnregisterThumbnail(IntPtr hThumbnail);
        [DllImport("dwmapi.dll", EntryPoint = "DwmUpdateThumbnailProperties")]
        public static extern int DwmUpdateThumbnailProperties(IntPtr hThumbnail, ref DWMTHUMBNAILPROPERTIES props);
        [DllImport("dwmapi.dll", EntryPoint = "DwmQueryThumbnailSourceSize")]
        public static extern int DwmQueryThumbnailSourceSize(IntPtr hThumbnail, out User32.POINT size);
        [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
        public static extern int DwmSetWindowAttribute(IntPtr hwnd, DWM.DWMWINDOWATTRIBUTE dwmAttribute, IntPtr pvAttribute, uint cbAttribute);

        public struct DWMTHUMBNAILPROPERTIES
        {
            public uint dwFlags;
            public User32.RECT rcDestination;
            public User32.RECT rcSource;
            public byte opacity;
            public bool fVisible;
            public bool fSourceClientAreaOnly;
        }

        #region window-attributes

        [Flags]
        public enum DWMWINDOWATTRIBUTE : uint
        {
            DWMWA_NCRENDERING_ENABLED = 1,      // [get] Is non-client rendering enabled/disabled  BOOL
            DWMWA_NCRENDERING_POLICY,			// [set] Non-client rendering policy    DWMNCRENDERINGPOLICY
            DWMWA_TRANSITIONS_FORCEDISABLED,	// [set] Potentially enable/forcibly disable transitions    BOOL
            DWMWA_ALLOW_NCPAINT,				// [set] Allow contents rendered in the non-client area to be visible on the DWM-drawn frame.   BOOL
            DWMWA_CAPTION_BUTTON_BOUNDS,        // [get] Bounds of the caption button area in window-relative space. RECT
            DWMWA_NONCLIENT_RTL_LAYOUT,			// [set] Is non-client content RTL mirrored    BOOL
            DWMWA_FORCE_ICONIC_REPRESENTATION,	// [set] Force this window to display iconic thumbnails.    BOOL
            DWMWA_FLIP3D_POLICY,                // [set] Designates how Flip3D will treat the window.   DWMFLIP3DWINDOWPOLICY
            DWMWA_EXTENDED_FRAME_BOUNDS,		// [get] Gets the extended frame bounds rectangle in screen space   RECT
            DWMWA_HAS_ICONIC_BITMAP,			// [set] Indicates an available bitmap when there is no better thumbnail representation.    BOOL
            DWMWA_DISALLOW_PEEK,				// [set] Don't invoke Peek on the window.   BOOL
            DWMWA_EXCLUDED_FROM_PEEK,           // [set] LivePreview exclusion information   BOOL
            DWMWA_LAST
        };
        #endregion

        public struct DWM_BLURBEHIND
        {
            public uint dwFlags;
            public bool fEnable;
            public IntPtr hRgnBlur;
            public bool fTransitionOnMaximized;
        }

        /// <summary>
        /// Extends the DWM frame across the whole window when desktop composition is on; any other
        /// case leaves the window untouched.
        /// </summary>
        public static void Extend(IntPtr handle)
        {
            try
            {
                bool result = false;
                // The result is only read after the OS version check, so on pre-Vista systems the
                // missing dwmapi.dll throws DllNotFoundException here and the method silently does
                // nothing.
                DwmIsCompositionEnabled(ref result);
                if (Environment.OSVersion.Version.Major > 5) // Windows Vista or above
                {
                    if (result)
                    {
                        User32.MARGINS margins = new User32.MARGINS();
                        // A margin of -1 on every side extends the glass frame over the whole
                        // client area ("sheet of glass").
                        margins.cxLeftWidth = -1;
                        margins.cxRightWidth = -1;
                        margins.cyBottomHeight = -1;
                        margins.cyTopHeight = -1;
                        DwmExtendFrameIntoClientArea(handle, ref margins);
                    }
                }
            }
            catch (DllNotFoundException) 
            { }
        }

        /// <summary>
        /// Passing enabled false sets ACCENT_DISABLED, turning the blur off again on the same
        /// window.
        /// </summary>
        public static bool BlurBehind(IntPtr handle, bool enabled = true)
        {
            bool applied = false;
            try
            {
                // Runs only on systems newer than Windows 8 per OSName ordering; Vista and 7 are
                // also excluded by name, so those versions never reach the accent-policy path.
                if (OS.Name != OSName.WindowsVista && OS.Name != OSName.Windows7 && OS.Name > OSName.Windows8)
                {
                    User32.ACCENTPOLICY accent = new User32.ACCENTPOLICY();
                    var accentSize = Marshal.SizeOf(accent);
                    accent.AccentState = enabled ? User32.ACCENTSTATE.ACCENT_ENABLE_BLURBEHIND : User32.ACCENTSTATE.ACCENT_DISABLED;
                    // The accent struct is copied to unmanaged memory because
                    // WINDOWCOMPOSITIONATTRIBDATA carries it by pointer with its size in
                    // SizeOfData.
                    IntPtr accentPtr = Marshal.AllocHGlobal(accentSize);
                    Marshal.StructureToPtr(accent, accentPtr, false);
                    User32.WINDOWCOMPOSITIONATTRIBDATA data = new User32.WINDOWCOMPOSITIONATTRIBDATA();
                    data.Attrib = User32._WINDOWCOMPOSITIONATTRIB.WCA_ACCENT_POLICY;
                    data.SizeOfData = accentSize;
                    data.pAttrData = accentPtr;
                    applied = 0 != User32.SetWindowCompositionAttribute(handle, ref data);
                    // Freed right after the call; if SetWindowCompositionAttribute throws, the
                    // catch below skips this and the block stays allocated.
                    Marshal.FreeHGlobal(accentPtr);
                }
            }
            catch (DllNotFoundException) 
            {}
            catch {}
            // True only when the attribute was applied; an unsupported system or a failure
            // returns false.
            return applied;
        }
    }
}
