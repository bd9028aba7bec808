/*
 * Control behaviour bits that can be combined with |; HasSettings and LockWidthHeight reuse the
 * values of HasSettingsContent and SizeWidthHeightEqual.
 */
using System;

namespace Jalvaro.UI {
    [Flags]
    public enum UIControlFlags {
        None = 0,
        SizeWidthHeightEqual = 1 << 0,
        HasSettingsContent = 1 << 1,
        HasContextContent = 1 << 2,
        HasExtraContent = 1 << 3,
        ResizeWidthOnly = 1 << 4,
        MouseAlwaysVisible = 1 << 5,

        HasSettings = HasSettingsContent,
        LockWidthHeight = SizeWidthHeightEqual,
    }
}
