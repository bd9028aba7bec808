/*
 * Class attribute, allowed once per class, giving a component's multi-instance setting, startup
 * type, category and minimum OS.
 */
using System;
using Jalvaro;

namespace Jalvaro.UI {
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class UIComponentAttribute : Attribute {
        public bool MultiInstance { get; set; }
        public UIStartupType StartupType { get; set; }
        public string Category { get; set; }
        public OSName MinimumOS { get; set; }
    }
}
