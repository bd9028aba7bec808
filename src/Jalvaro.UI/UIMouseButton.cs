/*
 * Mouse buttons as separate bit values 2, 8 and 32, with None as zero.
 */
namespace Jalvaro.UI {
    public enum UIMouseButton {
        None = 0,
        Left = 2,
        Right = 8,
        Middle = 32
    }
}
