/*
 * Provides a check-box-based link button that shows one icon geometry when unchecked and another
 * when checked. On first load it records the current IconData as the unchecked icon and applies
 * the icon for the current state. Only after that does it subscribe to Checked and Unchecked, so
 * later toggles swap IconData between IconDataChecked and the recorded geometry. Icon size and
 * hover behaviour are plain dependency properties with defaults.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Jalvaro.UI {
    public class LinkButton : CheckBox {
        private System.Windows.Media.Geometry uncheckedIconData;
        public static readonly DependencyProperty IconDataProperty = DependencyProperty.Register(@"IconData", typeof(Geometry), typeof(LinkButton));
        public static readonly DependencyProperty IconDataCheckedProperty = DependencyProperty.Register(@"IconDataChecked", typeof(Geometry), typeof(LinkButton), new FrameworkPropertyMetadata(null, OnIconDataCheckedPropertyChanged));
        public static readonly DependencyProperty ForegroundCheckedProperty = DependencyProperty.Register(@"ForegroundChecked", typeof(Brush), typeof(LinkButton), new FrameworkPropertyMetadata(null, OnForegroundCheckedPropertyChanged));
        /// <summary>
        /// Icon width and height both default to 12.0 when not set.
        /// </summary>
        public static readonly DependencyProperty IconHeightProperty = DependencyProperty.Register(@"IconHeight", typeof(double), typeof(LinkButton), new PropertyMetadata(12.0));
        public static readonly DependencyProperty IconWidthProperty = DependencyProperty.Register(@"IconWidth", typeof(double), typeof(LinkButton), new PropertyMetadata(12.0));
        public static readonly DependencyProperty IsHoverColorEnabledProperty = DependencyProperty.Register(@"IsHoverColorEnabled", typeof(bool), typeof(LinkButton), new PropertyMetadata(true));

        private static void OnIconDataCheckedPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            ((LinkButton) d).IconDataChecked = (Geometry) e.NewValue;
        }

        private static void OnForegroundCheckedPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            ((LinkButton) d).ForegroundChecked = (Brush) e.NewValue;
        }

        public LinkButton() {
            this.Loaded += LinkButton_Loaded;
        }

        /// <summary>
        /// Runs once per instance because it unsubscribes itself at once, so a control that is
        /// unloaded and loaded again keeps its first snapshot and does not subscribe its toggle
        /// handlers twice.
        /// </summary>
        private void LinkButton_Loaded(object sender, RoutedEventArgs e) {
            this.Loaded -= LinkButton_Loaded;
            // The unchecked icon is captured here, at load time. An IconData assigned after this
            // point is overwritten by this snapshot the next time the button is unchecked.
            uncheckedIconData = (Geometry) GetValue(IconDataProperty);            
            // An indeterminate state (null IsChecked) is treated as unchecked.
            if (this.IsChecked ?? false) {
                // Called directly with null sender and args to apply the initial state; neither
                // toggle handler reads its arguments.
                this.LinkButton_Checked(null, null);
            }
            else {
                this.LinkButton_Unchecked(null, null);
            }
            this.Checked += LinkButton_Checked;
            this.Unchecked += LinkButton_Unchecked;
        }

        private void LinkButton_Checked(object sender, RoutedEventArgs e) {
            // If no checked icon is set, the current icon is left as it is.
            if (IconDataChecked != null) {
                IconData = IconDataChecked;
            }
        }

        private void LinkButton_Unchecked(object sender, RoutedEventArgs e) {
            IconData = uncheckedIconData;
        }


        public Geometry IconData {
            get { return (Geometry) GetValue(IconDataProperty); }
            set { SetValue(IconDataProperty, value); }
        }
        public Geometry IconDataChecked {
            get { return (Geometry) GetValue(IconDataCheckedProperty); }
            set { SetValue(IconDataCheckedProperty, value); }
        }
        public Brush ForegroundChecked {
            get { return (Brush) GetValue(ForegroundCheckedProperty); }
            set { SetValue(ForegroundCheckedProperty, value); }
        }
        public double IconHeight {
            get { return (double) GetValue(IconHeightProperty); }
            set { SetValue(IconHeightProperty, value); }
        }
        public double IconWidth {
            get { return (double) GetValue(IconWidthProperty); }
            set { SetValue(IconWidthProperty, value); }
        }
        public bool IsHoverColorEnabled {
            get { return (bool) GetValue(IsHoverColorEnabledProperty); }
            set { SetValue(IsHoverColorEnabledProperty, value); }
        }        
    }
}
