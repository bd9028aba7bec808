/*
 * Delegate for callbacks that receive a content width and a content height.
 */
namespace Jalvaro.UI {
    public delegate void ContentSizeChanging(
        ContentSize width, ContentSize height);
}
