using System;

namespace Jalvaro.UI {
    [Flags]
    public enum ContentSize {
        Auto = 1 << 0,
        Small = 1 << 1,
        Medium = 1 << 2,
        Large = 1 << 3,
        ExtraLarge = 1 << 4,
        /// <summary>
        /// All is 30 (2+4+8+16) and excludes Auto, so test Auto separately.
        /// </summary>
        All = Small | Medium | Large | ExtraLarge,
        Tiny = 1 << 5,
        /// <summary>
        /// As long as the group is thick.
        /// </summary>
        Thickness = 1 << 6,
        /// <summary>
        /// Any length in whole pixels, chosen by the control itself.
        /// </summary>
        WholeNumbersOnly = 1 << 7,
        /// <summary>
        /// No size given or no limit set.
        /// </summary>
        Any = 1 << 8
    }
}
