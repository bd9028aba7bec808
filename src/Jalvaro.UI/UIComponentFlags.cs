/*
 * Component capability values: None is zero and HasSettingsContent is bit 0.
 */
namespace Jalvaro.UI {
    public enum UIComponentFlags {
        None = 0,
        HasSettingsContent = 1 << 0,
    }
}
