/*
 * Flag values for a control's allowed orientations; Both is -1, so every bit is set.
 */
using System;

namespace Jalvaro.UI {
    [Flags]
    public enum AllowedOrientation {
        Both = -1,
        Vertical = 1 << 0,
        Horizontal = 1 << 1,

        Any = Both,
        All = Both
    }
}
