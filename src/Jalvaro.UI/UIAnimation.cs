/*
 * Names the animation styles: none, fade, fade with slide, and slide.
 */
namespace Jalvaro.UI {
    public enum UIAnimation {
        None,
        Fade,
        FadeSlide,
        Slide
    }
}
