/*
 * Shows the current time and date in a resizable tile that refreshes once a minute. ClockControl
 * creates a named timer whose interval is the time left in the current minute. Each tick and each
 * size change calls Update, which moves the work onto the UI thread so that UpdateEx can rewrite
 * the text, font sizes and alignment and then re-arm the timer. SizeChanged chooses between a
 * one-line strip view and a stacked view, and the stacked layout depends on the host's Small and
 * Medium content lengths, so Initialize must supply the host info first. Dispose detaches the
 * handlers and passes the timer to TimerManager.Destroy.
 */
using Jalvaro.Security;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Jalvaro.UI
{
    using Process = System.Diagnostics.Process;

    [UIComponentAttribute]
    public class UIComponentClock : UIComponentBase<ClockControl>
    {
        public override UIComponentDescriptor Descriptor
        {
            get
            {
                var c = ComponentInfo.Components.CurrentCulture.Name;

                return new UIComponentDescriptor("Clock", "Clock");
            }
        }
    }

    public partial class ClockControl : UserControl, IUIControl, IDisposable
    {
        private IUIControlInfo uiControlInfo;

        private NamedTimer timer;
        /// <summary>
        /// Ordinal suffixes are indexed by the value UpdateEx computes: 0 is th, 1 st, 2 nd and 3
        /// rd.
        /// </summary>
        private String[] postfix;

        public ClockControl()
        {
            if (!Sign.IsMatch(Assembly.GetExecutingAssembly(), null))
            {
                throw new NotImplementedException();
            }

            postfix = new String[] { "th", "st", "nd", "rd" };

            // The first interval is the wait until the next whole minute, so the first tick lands
            // on a minute change; UpdateEx resets the interval after every refresh.
            timer = TimerManager.Create("ClockTimer", GetTimerInterval(), Timer_Elapsed);

            InitializeComponent();

            FontFamily = new FontFamily(Win32.SystemFonts.MessageFontFamilyName);
            FontSize = 17.0;
            FontWeight = FontWeights.Bold;
            SizeChanged += ClockControl_SizeChanged;
            // Fills in the text immediately rather than waiting up to a minute for the first tick.
            Update();

            MouseDoubleClick += ClockControl_MouseDoubleClick;
        }

        private void ClockControl_MouseDoubleClick(Object sender, MouseButtonEventArgs args)
        {
            // Only a left double-click without Alt held opens the system date and time settings;
            // other buttons and Alt+double-click are ignored.
            if (args.ChangedButton == MouseButton.Left &&
                ((Keyboard.Modifiers & ModifierKeys.Alt) == 0))
            {
                Process.Start("timedate.cpl");
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static Double GetTimerInterval()
        {
            // Returns the whole seconds left in the minute, in milliseconds: at second 45 this is
            // 15 * 1000 = 15000, and at second 0 it is a full 60000. Milliseconds already elapsed
            // within the current second are not subtracted.
            Int32 s = DateTime.Now.Second;
            return ((s == 0) ? 60 : 60 - s) * 1000;
        }

        private void Update()
        {
            // Calls from a thread other than the control's own, such as timer ticks, queue the
            // refresh asynchronously on the dispatcher; otherwise it runs directly.
            if (!CheckAccess())
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, new SendOrPostCallback(UpdateEx), null);
            }
            else
            {
                UpdateEx(null);
            }
        }

        private void UpdateEx(Object state)
        {
            DateTime now = DateTime.Now;

            // p selects the suffix. Days 10 to 20 keep 0 (th), so 11, 12 and 13 read th. Other
            // days use their last digit when it is 1 to 3: 22 gives 2 (nd) and 31 gives 1 (st),
            // while 25 gives 5, which falls back to 0 (th).
            Int32 p = 0;
            if (now.Day < 10 || now.Day > 20)
            {
                p = now.Day % 10;
                if (p > 3)
                    p = 0;
            }

            // This large size is used by the strip view; the stacked branch below overrides it.
            timeTextBlock.FontSize = 50.0;

            if (initialView.Visibility == Visibility.Visible)
            {
                dateTimeTextBlock.Text = String.Format("{0} {1} {2}{3} {4} {5}", now.ToString("dd MMM yy"), now.ToString("dddd"), now.Day, postfix[p], now.ToString("h:mm"), now.ToString("tt").ToLower());
            }
            else
            {
                timeTextBlock.Text = now.ToString("h:mm");
                ampmTextBlock.Text = now.ToString("tt").ToLower();

                Double smallLength = uiControlInfo.Components.GetContentLength(ContentSize.Small);
                Double mediumLength = uiControlInfo.Components.GetContentLength(ContentSize.Medium);

                Boolean onlyTime = false;
                Boolean onlyDate = false;
                Boolean hasSpacing = false;
                HorizontalAlignment textAlignment = HorizontalAlignment.Center;
                // Bottom margin under the AM/PM text; the larger layouts raise it to 3 or 4.
                Int32 shiftAmount = 2;

                timeTextBlock.FontSize = 21.0;
                ampmTextBlock.FontSize = 15.0;
                dateTextBlock.FontSize = 10.0;

                // Reset on every pass, so only the wide case whose height is not exactly Small
                // stretches.
                ViewBox.Stretch = Stretch.None;

                // Narrow tiles show only the time when shorter than Small, otherwise only the
                // weekday. Medium-width tiles show only the time when short, a left-aligned
                // two-line date at exactly Small height, and larger centred text when taller.
                // Wider tiles are left-aligned and use uniform stretch at any height other than
                // Small. The Small cases need exact equality, so a height slightly off Small falls
                // into a neighbouring branch.
                if (ActualWidth <= smallLength)
                {
                    if (ActualHeight < smallLength)
                    {
                        onlyTime = true;
                    }
                    else
                    {
                        onlyDate = true;
                        dateTextBlock.FontSize = 12.0;
                    }
                }
                else if (ActualWidth <= mediumLength)
                {
                    if (ActualHeight < smallLength)
                    {
                        onlyTime = true;
                    }
                    else if (ActualHeight == smallLength)
                    {
                        hasSpacing = true;
                        textAlignment = HorizontalAlignment.Left;

                        timeTextBlock.FontSize = 26.0;
                        ampmTextBlock.FontSize = 19.0;
                        dateTextBlock.FontSize = 13.0;
                    }
                    else
                    {
                        shiftAmount = 3;
                        hasSpacing = true;
                        timeTextBlock.FontSize = 43.0;
                        ampmTextBlock.FontSize = 30.0;
                        dateTextBlock.FontSize = 18.0;
                    }
                }
                else
                {
                    textAlignment = HorizontalAlignment.Left;

                    if (ActualHeight == smallLength)
                    {
                        timeTextBlock.FontSize = 29.0;
                        ampmTextBlock.FontSize = 22.0;
                        dateTextBlock.FontSize = 17.0;
                    }
                    else
                    {
                        shiftAmount = 4;

                        ViewBox.Stretch = Stretch.Uniform;

                        timeTextBlock.FontSize = 43.0;
                        ampmTextBlock.FontSize = 30.0;
                        dateTextBlock.FontSize = 23.0;
                    }
                }

                mediumView.HorizontalAlignment = textAlignment;
                ampmTextBlock.Margin = new Thickness(0, 0, 0, shiftAmount);

                // Time-only clears the date, and weekday-only drops the numeric date. Otherwise
                // the short date is followed by the weekday and ordinal day, on a second line when
                // hasSpacing is set.
                if (onlyTime)
                {
                    dateTextBlock.Text = "";
                }
                else if (onlyDate)
                {
                    dateTextBlock.Text = now.ToString("dddd");
                }
                else
                {
                    dateTextBlock.Text = String.Format("{0}", now.ToString("dd MMM yy"));

                    if (hasSpacing)
                    {
                        dateTextBlock.Text = String.Concat(dateTextBlock.Text, Environment.NewLine);
                    }

                    dateTextBlock.Text = String.Concat(dateTextBlock.Text, String.Format("{0} {1}{2}", now.ToString("dddd"), now.Day, postfix[p]));
                }
            }

            // Re-arms the timer from the current second on every refresh, including refreshes
            // triggered by resizing, so ticks keep realigning to minute boundaries.
            timer.Interval = GetTimerInterval();
        }

        private void Timer_Elapsed(Object sender, ElapsedEventArgs args)
        {
            Update();
        }

        private void ClockControl_SizeChanged(Object sender, SizeChangedEventArgs args)
        {
            Double smallLength = uiControlInfo.Components.GetContentLength(ContentSize.Small);
            Double mediumLength = uiControlInfo.Components.GetContentLength(ContentSize.Medium);

            // The one-line strip view is used only for a tile shorter than Small and wider than
            // Medium; every other size uses the stacked view.
            if ((args.NewSize.Height < smallLength) && (args.NewSize.Width > mediumLength))
            {
                mediumView.Visibility = Visibility.Collapsed;
                initialView.Visibility = Visibility.Visible;
            }
            else
            {
                initialView.Visibility = Visibility.Collapsed;
                mediumView.Visibility = Visibility.Visible;
            }

            // Redraws so the newly visible view gets text laid out for the new size.
            Update();
        }

        #region IUIControl

        public object Data
        {
            get
            {
                return null;
            }
        }

        public UIControlFlags Flags
        {
            get
            {
                return UIControlFlags.None;
            }
        }

        public object TileContent
        {
            get
            {
                return this;
            }
        }

        public object SettingsContent
        {
            get
            {
                return null;
            }
        }

        public string DisplayName { get { return String.Empty; } }

        public UInt32 InitialColor
        {
            get
            {
                return 0xffffff;
            }
        }

        public Double InitialWidth
        {
            get
            {
                return uiControlInfo.Components.GetContentLength(ContentSize.Large);
            }
        }

        public Double InitialHeight
        {
            get
            {
                // A fixed starting height that does not depend on the host's content lengths,
                // while the width starts at Large.
                return 25;
            }
        }

        public ContentSize SupportedContentWidth { get { return ContentSize.Small | ContentSize.Medium | ContentSize.Large; } }
        public ContentSize SupportedContentHeight { get { return ContentSize.Tiny | ContentSize.Small | ContentSize.Medium; } }
        public AllowedOrientation SupportedOrientation { get { return AllowedOrientation.Both; } }

        public void Initialize(IUIControlInfo uiControlInfo)
        {
            this.uiControlInfo = uiControlInfo;
        }

        public object Message(object data)
        {
            return null;
        }

        public void Pause()
        {
        }

        public void Resume()
        {
        }

        /// <summary>
        /// Detaches both event handlers and passes the timer together with its handler to
        /// TimerManager.Destroy.
        /// </summary>
        public void Dispose()
        {
            MouseDoubleClick -= ClockControl_MouseDoubleClick;

            SizeChanged -= ClockControl_SizeChanged;
            TimerManager.Destroy(timer, Timer_Elapsed);
        }

        #endregion IUIControl
    }
}
