/*
 * Lets an Image or ImageBrush show a window's captured screen background through the attached
 * Owner property. Setting Owner finds the owner's top-level Window, wraps the target in an __Image
 * adapter, and stores a ScreenBackgroundMonitor for that window in WindowManager under
 * ScreenBackgroundMonitor.Name. If the window's monitor already has a source, its adapter is
 * pointed at the new element and given that source, and no new monitor is made. Clear removes and
 * disposes the monitor of every window in WindowManager.Items.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using Native;

namespace Jalvaro.UI {
    public static class ScreenBackgroundImage {
        /// <summary>
        /// Hides whether the target is an Image, which uses Source, or an ImageBrush, which uses
        /// ImageSource. Any element that is not an Image is treated as having ImageSource.
        /// </summary>
        private class __Image : IImage {
            private object _element;
            public object Element { get => _element; set => _element = value; }

            public ImageSource Source {
                get => (Element is Image) ? ((dynamic)Element).Source : ((dynamic)Element).ImageSource;
                set {
                    if(Element is Image)
                        ((dynamic)Element).Source = value;
                    else
                        ((dynamic)Element).ImageSource = value;
                }
            }

            public __Image() { }
        }

        public static readonly DependencyProperty OwnerProperty = DependencyProperty.RegisterAttached("Owner", typeof(FrameworkElement), typeof(ScreenBackgroundImage), new UIPropertyMetadata(OnOwnerChanged));

        public static FrameworkElement GetOwner(DependencyObject o) => (FrameworkElement)o.GetValue(OwnerProperty);

        public static void SetOwner(DependencyObject o, FrameworkElement value) => o.SetValue(OwnerProperty, value);

        public static void Clear() {
            foreach (var kvp in WindowManager.Items) {
                ScreenBackgroundMonitor bm = kvp.Value.Remove(ScreenBackgroundMonitor.Name);
                
                if (bm != null)
                    bm.Dispose();
            }
        }

        /// <summary>
        /// Follows logical Parent links to the root, which is either a Window or an element whose
        /// TemplatedParent is one. It returns null when the element or its parent is null.
        /// </summary>
        private static Window GetParentWindow(FrameworkElement element) {
            Window window = null;
            if (element?.Parent != null) {
                var root = (FrameworkElement)element.Parent;
                while (root.Parent != null)
                    root = (FrameworkElement)root.Parent;
                window = root as Window ?? (root.TemplatedParent as Window);
            }
            return window;
        }

        private static void OnOwnerChanged(DependencyObject o, DependencyPropertyChangedEventArgs e) {
            // Clearing Owner gives a null NewValue, which yields no window, so nothing is changed
            // or disposed.
            Window window = GetParentWindow((FrameworkElement)e.NewValue);
            if (window == null)
                return;

            var imageControl = o as Image;
            var imageBrush = o as ImageBrush;

            if (imageControl == null && imageBrush == null)
                return;

            ImageSource source = null;

            ScreenBackgroundMonitor bm = WindowManager.GetProperty(window, ScreenBackgroundMonitor.Name);
            __Image newImage;

            if (bm == null) {
                newImage = new __Image();
            } else {
                // The monitor's own adapter is reused, so moving it to a new element below
                // detaches it from the previous one.
                source = bm.Image.Source;
                newImage = (__Image)bm.Image;
            }

            if (imageControl != null)
                newImage.Element = imageControl;
            else
                newImage.Element = imageBrush;

            // The earlier element keeps whatever source it was showing; only the new element gets
            // the existing capture.
            if(source != null) {
                bm.Image.Source = source;
                return;
            }

            var captureMode = WindowCaptureMode.Normal;

            // A capture mode stored on the window overrides the Normal default.
            var mode = WindowManager.GetProperty(window, ScreenBackgroundMonitor.WindowCaptureModeString);

            if (mode != null)
                captureMode = mode;
            
            // Reached also when a monitor exists but has no source yet; it is disposed before the
            // new one replaces it.
            if (bm != null)
                bm.Dispose();

            // Add(window) returns that window's property store, and the new monitor replaces any
            // earlier entry under the same name.
            WindowManager.Add(window)[ScreenBackgroundMonitor.Name] = new ScreenBackgroundMonitor(window, newImage, captureMode);
        }
    }
}
