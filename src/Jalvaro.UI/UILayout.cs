/*
 * Holds a layout's edge, thickness and optional control group, all set once by the constructor,
 * and derives orientation from the edge on each read.
 */
namespace Jalvaro.UI {
    public class UILayout {
        public Edge Edge { get; private set; }
        /// <summary>
        /// Computed rather than stored, so it cannot drift from Edge.
        /// </summary>
        public UIOrientation Orientation =>
            GetOrientation(Edge);
        public ContentSize Thickness { get; private set; }
        public IUIControlGroup ControlGroup { get; private set; }

        /// <summary>
        /// No argument is checked, and ControlGroup stays null when omitted.
        /// </summary>
        public UILayout(Edge edge, ContentSize thickness, IUIControlGroup controlGroup = null) {
            Edge = edge;
            Thickness = thickness;
            ControlGroup = controlGroup;
        }

        /// <summary>
        /// Left and Right give Vertical; Top, Bottom and any other value give Horizontal.
        /// </summary>
        public static UIOrientation GetOrientation(Edge edge) =>
            (edge == Edge.Left || edge == Edge.Right) ?
            UIOrientation.Vertical : UIOrientation.Horizontal;
    }
}
