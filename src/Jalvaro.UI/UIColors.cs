/*
 * Named colors stored as uint values; Transparent is the only member.
 */
namespace Jalvaro.UI {
    public enum UIColors : uint {
        Transparent = 0x00ffffff
    }
}
