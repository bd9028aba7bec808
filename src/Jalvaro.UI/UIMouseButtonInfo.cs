/*
 * Record of one mouse button action: its X and Y position, the button, and the kind of event. All
 * four are fixed by the constructor.
 */
namespace Jalvaro.UI {
    public class UIMouseButtonInfo {
        public double X { get; }
        public double Y { get; }
        public UIMouseButton Button { get; }
        public UIMouseButtonEvent Event { get; }

        public UIMouseButtonInfo(double x, double y,
            UIMouseButton mouseButton,
            UIMouseButtonEvent mouseButtonEvent) {
            X = x;
            Y = y;
            Button = mouseButton;
            Event = mouseButtonEvent;
        }
    }
}
