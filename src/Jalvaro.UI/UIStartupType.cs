/*
 * Startup types, where Startup is an alias that shares Automatic's value.
 */
namespace Jalvaro.UI {
    public enum UIStartupType {
        Manual,
        Automatic,

        Startup = Automatic
    }
}
