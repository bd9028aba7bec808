using System;

namespace Jalvaro.UI {
    public interface IUIControl : IDisposable {
        UIControlFlags Flags { get; }
        object TileContent { get; }
        object SettingsContent { get; }
        object ContextContent { get; }
        object ExtraContent { get; }
        string DisplayName { get; }
        /// <summary>
        /// A null value means no initial color or opacity is given.
        /// </summary>
        uint? InitialColor { get; }
        double? InitialOpacity { get; }
        ContentSize InitialWidth { get; }
        ContentSize InitialHeight { get; }
        /// <summary>
        /// Supported sizes are ContentSize flag sets, so several bits may be combined.
        /// </summary>
        ContentSize SupportedContentWidth { get; }
        ContentSize SupportedContentHeight { get; }
        AllowedOrientation SupportedOrientation { get; }

        object Message(object data);
        void Initialize(IUIControlInfo uiControlInfo);
        void Pause();
        void Resume();
    }
}
