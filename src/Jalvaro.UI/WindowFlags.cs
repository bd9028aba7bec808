using System;

namespace Jalvaro.UI {
    /// <summary>
    /// None is the only member and is CreateWindow's default argument.
    /// </summary>
    [Flags]
    public enum WindowFlags {
        None = 0
    }
}
