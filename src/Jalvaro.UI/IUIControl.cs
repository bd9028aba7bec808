/*
 * Contract for one hosted control: flags, tile and settings content, a display name, an initial
 * color and size, and the widths, heights and orientations it supports. Initialize hands the
 * control its info. Pause and Resume switch it off and on. Message takes an object and returns an
 * object.
 */
using System;

namespace Jalvaro.UI {
    public interface IUIControl : IDisposable {
        UIControlFlags Flags { get; }
        object TileContent { get; }
        object SettingsContent { get; }
        string DisplayName { get; }
        uint InitialColor { get; }
        /// <summary>
        /// Lengths in pixels; NaN means the control states no preferred length.
        /// </summary>
        double InitialWidth { get; }
        double InitialHeight { get; }
        ContentSize SupportedContentWidth { get; }
        ContentSize SupportedContentHeight { get; }
        AllowedOrientation SupportedOrientation { get; }

        object Message(object data);
        void Initialize(IUIControlInfo uiControlInfo);
        void Pause();
        void Resume();
    }
}
