using System;

namespace Jalvaro.UI {
    /// <summary>
    /// None is the only member.
    /// </summary>
    [Flags]
    public enum WindowFlags {
        None = 0
    }
}
