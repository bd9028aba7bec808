using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Native;

namespace Jalvaro.UI {
    /// <summary>
    /// Lets the owner of a thumbnail bound the space it takes: size comes in as the space offered and
    /// goes out as the space to use (an infinite side is free); makeActualAvailable set to true
    /// keeps the thumbnail no larger than the window itself.
    /// </summary>
    public delegate void ThumbnailAvailableSize(IntPtr hwnd, ref Size size, out bool makeActualAvailable);

    /// <summary>
    /// Shows a live DWM thumbnail of the window Target, scaled to fit the space it is given with the
    /// window's proportions, at this element's place and opacity.
    /// </summary>
    public class ThumbnailControl : FrameworkElement {
        private IntPtr target;
        private HwndSource source;
        private IntPtr thumbnail;
        private bool isVisible = true;

        public ThumbnailControl() {
            Loaded += (sender, e) => Register();
            Unloaded += (sender, e) => Unregister();
            LayoutUpdated += (sender, e) => Update();
        }

        public IntPtr Target {
            get { return target; }
            set {
                target = value;
                Register();
            }
        }

        public ThumbnailAvailableSize AvailableSize { get; set; }

        /// <summary>
        /// Shows or hides the thumbnail (UIElement's IsVisible is read-only).
        /// </summary>
        public new bool IsVisible {
            get { return isVisible; }
            set {
                isVisible = value;
                Update();
            }
        }

        /// <summary>
        /// Takes the window's size and place again, after the window changed.
        /// </summary>
        public void Refresh() {
            InvalidateMeasure();
            Update();
        }

        private void Register() {
            Unregister();
            source = PresentationSource.FromVisual(this) as HwndSource;
            if (null != source && IntPtr.Zero != Target) {
                if (0 != DWM.DwmRegisterThumbnail(source.Handle, Target, out thumbnail)) {
                    thumbnail = IntPtr.Zero;
                }
            }
            InvalidateMeasure();
        }

        private void Unregister() {
            if (IntPtr.Zero != thumbnail) {
                DWM.DwmUnregisterThumbnail(thumbnail);
                thumbnail = IntPtr.Zero;
            }
        }

        protected override Size MeasureOverride(Size availableSize) {
            User32.POINT sourceSize;
            if (IntPtr.Zero == thumbnail || 0 != DWM.DwmQueryThumbnailSourceSize(thumbnail, out sourceSize) || sourceSize.X <= 0 || sourceSize.Y <= 0) {
                return new Size(0, 0);
            }

            bool makeActualAvailable = false;
            AvailableSize?.Invoke(Target, ref availableSize, out makeActualAvailable);

            // The window's size in this element's units
            Vector size = source.CompositionTarget.TransformFromDevice.Transform(new Vector(sourceSize.X, sourceSize.Y));
            double scale = Math.Min(availableSize.Width / size.X, availableSize.Height / size.Y);
            if (makeActualAvailable || double.IsInfinity(scale)) {
                scale = Math.Min(scale, 1.0);
            }
            return new Size(size.X * scale, size.Y * scale);
        }

        // DWM draws the thumbnail over the window; a transparent fill makes the box hit-testable.
        protected override void OnRender(DrawingContext drawingContext) {
            drawingContext.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e) {
            base.OnPropertyChanged(e);
            if (OpacityProperty == e.Property || UIElement.IsVisibleProperty == e.Property) {
                Update();
            }
        }

        private void Update() {
            if (IntPtr.Zero == thumbnail || null == source || null == source.RootVisual || !source.RootVisual.IsAncestorOf(this)) {
                return;
            }

            // The destination is this element's box in the window's client area, in pixels.
            var toDevice = source.CompositionTarget.TransformToDevice;
            Point topLeft = toDevice.Transform(TransformToAncestor(source.RootVisual).Transform(new Point(0, 0)));
            Vector size = toDevice.Transform(new Vector(ActualWidth, ActualHeight));

            var properties = new DWM.DWMTHUMBNAILPROPERTIES();
            properties.dwFlags = DWM.DWM_TNP_RECTDESTINATION | DWM.DWM_TNP_OPACITY | DWM.DWM_TNP_VISIBLE;
            properties.rcDestination.Left = (int)topLeft.X;
            properties.rcDestination.Top = (int)topLeft.Y;
            properties.rcDestination.Right = (int)(topLeft.X + size.X);
            properties.rcDestination.Bottom = (int)(topLeft.Y + size.Y);
            properties.opacity = (byte)(255 * Opacity);
            properties.fVisible = isVisible && base.IsVisible;
            DWM.DwmUpdateThumbnailProperties(thumbnail, ref properties);
        }
    }
}
