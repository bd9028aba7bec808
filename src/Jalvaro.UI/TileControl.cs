/*
 * Hosts one control's tile content inside a resizable WPF tile with a top strip and a left strip
 * that carry the size, maximize, settings and remove actions. Sizes are kept as ContentSize
 * values. currentWidth and currentHeight come from the persisted settings or the size menus, and
 * pendingWidth and pendingHeight come from the group layout. AnimateResize and AnimateHeight turn
 * both into pixel lengths through GetContentLength and animate the tile toward them. Showing a
 * strip raises the minimum size, so every strip visibility change re-runs those animations. Mouse,
 * keyboard focus and context-menu events drive strip visibility, and a pinned mode runs a timer
 * that collapses the left strip after ten seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Jalvaro.UI
{
    // ---  TileControl  ---

    public partial class TileControl : UserControl, IUIControlHost
    {
        /// <summary>
        /// Keys in the per-tile settings container. The Settings pair persists the chosen sizes.
        /// The Maximized pair holds the sizes to restore and is present only while the tile is
        /// maximized.
        /// </summary>
        private readonly string idSettingsWidth = "SettingsWidth"; // do not translate
        private readonly string idSettingsHeight = "SettingsHeight"; // do not translate
        private readonly string idMaximizedWidth = "MaximizedWidth"; // do not translate
        private readonly string idMaximizedHeight = "MaximizedHeight"; // do not translate

        /// <summary>
        /// Pixel thickness of a shown strip. It is also added to the tile's minimum and initial
        /// lengths while the matching strip is visible.
        /// </summary>
        private readonly double spacing = 18;

        /// <summary>
        /// Settings container for this tile, created under the type's full name in the control's
        /// configuration; every persisted size is read from and written to it.
        /// </summary>
        private IItemContainer tileSettings = null;

        /// <summary>
        /// Sizes chosen by the user or restored from settings. Auto means the length comes from the
        /// control's initial size or from the group layout, as resolved by GetContentLength.
        /// </summary>
        private ContentSize currentWidth = ContentSize.Medium;
        private ContentSize currentHeight = ContentSize.Medium;

        // to be applied at next action
        private ContentSize pendingWidth = ContentSize.Any;
        /// <summary>
        /// Any means no layout limit. OnLayoutChanged sets one axis to the group thickness and the
        /// other to Any.
        /// </summary>
        private ContentSize pendingHeight = ContentSize.Any;

        /// <summary>
        /// Mirrors the maximize button's state. OnMaximize flips it, and UpdateMaximizeState
        /// recomputes it from the current sizes.
        /// </summary>
        private bool maximized = false;
        /// <summary>
        /// Ten-second timer that runs while the strips are pinned; its tick collapses only the left
        /// strip.
        /// </summary>
        private DispatcherTimer autoCollapseTimer = null;

        // sizes saved while the menus are shown
        private ContentSize tempSettingsWidth;
        /// <summary>
        /// Written by AnimateResize, AnimateHeight and the strip setters while strips are shown,
        /// and copied back into currentWidth/currentHeight when a strip is hidden.
        /// </summary>
        private ContentSize tempSettingsHeight;

        // temporarily saved sizes used by maximize functionality
        private ContentSize savedSettingsWidth = 0;
        /// <summary>
        /// Sizes to return to when leaving maximized mode; they stay Auto until a maximize stores
        /// the sizes that were current.
        /// </summary>
        private ContentSize savedSettingsHeight = 0;

        // context menu to change size
        private ContextMenu sizeContextMenu = new ContextMenu();

        // animations
        private DoubleAnimation widthAnimationUp = null;
        private DoubleAnimation widthAnimationDown = null;
        private DoubleAnimation heightAnimationUp = null;
        private DoubleAnimation heightAnimationDown = null;

        /// <summary>
        /// True after a context-menu toggle pins the strips; while pinned, mouse leave does not
        /// hide them and the collapse timer runs.
        /// </summary>
        private bool menusPinned = false;
        private ContentControl contentControl = null;

        private IUIControl uiControl = null;

        /// <summary>
        /// The control's preferred lengths, plus strip spacing where Invalidate adds it. NaN means
        /// the control gives none, and GetContentLength then falls back to the layout thickness or
        /// the actual size.
        /// </summary>
        private double initialWidth;
        private double initialHeight;
        private uint initialColor = 0;

        /// <summary>
        /// Flag sets of the sizes the control accepts on each axis; they filter the size menus and
        /// bound the minimum and maximum sizes.
        /// </summary>
        private ContentSize supportedContentWidth = ContentSize.Small;
        private ContentSize supportedContentHeight = ContentSize.Small;

        private UIControlFlags uiControlFlags = 0;

        /// <summary>
        /// Minimum lengths taken from the strips. AnimateResize and AnimateHeight never go below
        /// them while the strips are visible.
        /// </summary>
        private double minWidth;
        private double minHeight;

        // 'visible' if top and/or left is visible
        private Visibility visible = Visibility.Collapsed;

        // static random instance
        private static Random random = new Random();

        /// <summary>
        /// Pixel length of a Large edge. The smaller sizes are derived from it in GetContentLength,
        /// so changing it rescales every tile.
        /// </summary>
        public static double ContentSizeMax { get; set; }

        static TileControl()
        {
            ContentSizeMax = 300;
        }

        public IUIControlInfo ControlInfo { get; private set; }

        public TileControl(IUIControlInfo uiControlInfo)
        {
            // Must run first so that tileContent, tileTop and tileLeft exist before they are used
            // below.
            InitializeComponent();

            contentControl = tileContent;

            this.ControlInfo = uiControlInfo;
            this.uiControl = uiControlInfo.Control;

            this.contentControl.Content = uiControl.TileContent;
            this.initialColor = uiControl.InitialColor;
            // The alpha byte is OR-ed in before conversion, so the foreground is always fully
            // opaque whatever the control's value holds there.
            this.Foreground = new SolidColorBrush(UIColorConverter.ToColor(0xFF000000 | this.initialColor));
            this.supportedContentWidth = uiControl.SupportedContentWidth;
            this.supportedContentHeight = uiControl.SupportedContentHeight;
            this.uiControlFlags = uiControl.Flags;

            // initialize tile settings
            tileSettings = ((ItemContainer)uiControlInfo.Configuration).AddContainer(this.GetType().FullName);

            // The minimum width is taken from the top strip and the minimum height from the left
            // strip.
            this.minWidth = this.tileTop.MinWidth;
            this.minHeight = this.tileLeft.MinHeight;

            // restore settings
            currentWidth = (ContentSize)tileSettings.Get(idSettingsWidth, ContentSize.Auto);
            // Missing keys default to Auto, so a tile with no stored size follows its control's
            // initial size.
            currentHeight = (ContentSize)tileSettings.Get(idSettingsHeight, ContentSize.Auto);

            // no maximize sizes at start-up
            savedSettingsWidth = ContentSize.Auto;
            savedSettingsHeight = ContentSize.Auto;

            // top
            this.tileTop.Initialize(this);
            // The strips start disabled. LeftMenuVisibility and TopMenuVisibility use IsEnabled as
            // their visible state, so this also means the menus start hidden.
            this.tileTop.IsEnabled = false;

            // left
            this.tileLeft.Initialize(this);
            this.tileLeft.IsEnabled = false;

            // timer used by resize functionality
            autoCollapseTimer = new DispatcherTimer();
            // The same interval is set again on each pinned mouse enter before the timer restarts.
            autoCollapseTimer.Interval = TimeSpan.FromSeconds(10);
            autoCollapseTimer.Tick += AutoCollapse;

            // resize animations
            widthAnimationUp = new DoubleAnimation();
            heightAnimationUp = new DoubleAnimation();
            heightAnimationDown = new DoubleAnimation();
            widthAnimationDown = new DoubleAnimation();

            // With FillBehavior.Stop the animated value reverts when an animation ends. Each
            // Completed handler below therefore clears the animation and writes the final value as
            // a local value.
            widthAnimationUp.FillBehavior = FillBehavior.Stop;
            heightAnimationUp.FillBehavior = FillBehavior.Stop;
            heightAnimationDown.FillBehavior = FillBehavior.Stop;
            widthAnimationDown.FillBehavior = FillBehavior.Stop;

            widthAnimationUp.Completed += WMoveUp;
            heightAnimationUp.Completed += HMoveUp;
            widthAnimationDown.Completed += WMoveDown;
            heightAnimationDown.Completed += HMoveDown;

            // All four resize animations last 200 ms. The strip animations reuse the same Down
            // objects both to show and to hide a strip.
            widthAnimationDown.Duration = heightAnimationDown.Duration = widthAnimationUp.Duration = heightAnimationUp.Duration = TimeSpan.FromMilliseconds(200);

            visible = Visibility.Collapsed;

            // events
            this.MouseDoubleClick += TileDoubleClick;
            this.MouseLeftButtonDown += TileMouseLeftButtonDown;
            this.MouseLeftButtonUp += TileMouseLeftButtonUp;
            this.MouseEnter += TileMouseEnter;
            this.MouseLeave += TileMouseLeave;

            // will be visible once user loads the layout
            this.Opacity = 0.0;

            // initialize size of the tile - wait until it is loaded
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                // maximized size
                if (this.tileSettings.HasId(idMaximizedWidth))
                {
                    // These keys exist only if the tile was maximized when settings were last
                    // written. Reloading them lets a later un-maximize return to the sizes stored
                    // by OnMaximize.
                    this.savedSettingsWidth = (ContentSize)this.tileSettings.Get(idMaximizedWidth, this.currentWidth);
                    this.savedSettingsHeight = (ContentSize)this.tileSettings.Get(idMaximizedHeight, this.currentHeight);
                }

                // load properties from the control
                this.initialWidth = this.uiControl.InitialWidth;
                // This runs at Loaded priority, after layout, so ActualWidth and ActualHeight are
                // set by the time GetContentLength may fall back to them.
                this.initialHeight = this.uiControl.InitialHeight;

                // Sets maximized and the button to match the restored sizes before the first
                // resize.
                UpdateMaximizeState();

                // apply sizes
                AnimateResize(false);
                // false applies the restored sizes without writing them back to settings.
                AnimateHeight(false);

                // Strips show only when the group is unlocked. Through LeftMenuVisibility and
                // TopMenuVisibility this also animates the strips in.
                this.TopLeftMenusVisibility = this.ControlInfo.ControlGroup.IsLocked ? Visibility.Collapsed : Visibility.Visible;

                // fade-in
                DoubleAnimation fadeIn = new DoubleAnimation(0.0, 1.0, TimeSpan.FromMilliseconds(100));
                fadeIn.FillBehavior = FillBehavior.Stop;

                fadeIn.Completed += (sndr, evt) =>
                {
                    // When the fade ends the animation is removed and Opacity is set to 1 locally;
                    // otherwise FillBehavior.Stop would drop it back to the 0 set above.
                    BeginAnimation(TileControl.OpacityProperty, null);
                    Opacity = fadeIn.To.Value;
                };
                BeginAnimation(TileControl.OpacityProperty, fadeIn);
            }));

        }

        #region  ---  IUIControlHost  ---

        /// <summary>
        /// Exposes the chosen size, which may be Auto, rather than a pixel length.
        /// </summary>
        ContentSize IUIControlHost.Width
        {
            get
            {
                return this.currentWidth;
            }
        }

        ContentSize IUIControlHost.Height
        {
            get
            {
                return this.currentHeight;
            }
        }


        /// <summary>
        /// Re-reads the control's values after it reports a change. The preferred lengths are
        /// compared with the stored ones, and only an Auto axis is re-animated, because a fixed
        /// size does not depend on them. Example: an InitialWidth of 120 with the left strip shown
        /// in a horizontal layout gives 138.
        /// </summary>
        void IUIControlHost.Invalidate()
        {
            double initialWidth = uiControl.InitialWidth;

            // horizontal layout - add spacing
            if (Visibility.Visible == LeftMenuVisibility && this.ControlInfo.ControlGroup.Layout.Orientation == UIOrientation.Horizontal)
            {
                initialWidth += spacing;
            }

            // NaN compares unequal to itself, so a NaN width is stored and, on an Auto axis,
            // re-animated on every call.
            if (initialWidth != this.initialWidth)
            {
                this.initialWidth = initialWidth;

                // auto size
                if (ContentSize.Auto == this.currentWidth)
                {
                    this.AnimateResize(false);
                }
            }

            double initialHeight = uiControl.InitialHeight;

            // vertical layout - add spacing
            if (Visibility.Visible == this.TopMenuVisibility
                && UIOrientation.Vertical == this.ControlInfo.ControlGroup.Layout.Orientation)
            {
                initialHeight += spacing;
            }

            if (initialHeight != this.initialHeight)
            {
                this.initialHeight = initialHeight;

                // auto size
                if (ContentSize.Auto == this.currentHeight)
                {
                    this.AnimateHeight(false);
                }
            }

            // flags
            this.initialColor = this.uiControl.InitialColor;
            this.Foreground = new SolidColorBrush(UIColorConverter.ToColor(0xFF000000 | this.initialColor));
            // Supported sizes and flags are refreshed after the resizes above, so they take effect
            // from the next resize or menu.
            this.supportedContentWidth = this.uiControl.SupportedContentWidth;
            this.supportedContentHeight = this.uiControl.SupportedContentHeight;
            this.uiControlFlags = this.uiControl.Flags;
        }

        /// <summary>
        /// Attention, Progress, and the window and popup requests are accepted and ignored, and
        /// Message always returns null.
        /// </summary>
        public void Attention()
        {
        }

        public void Progress(double percent)
        {
        }

        public void ShowWindow(object content, string title, double width, double height, WindowFlags windowFlags)
        {
        }

        public void ShowPopup(object content, string title, double width, double height, PopupFlags popupFlags)
        {
        }

        public void HidePopup()
        {
        }

        public object Message(object data)
        {
            return null;
        }

        #endregion

        // Convert 'content length' to 'content size' - used only for context (size) menu, as we don't know actual size of the control
        private static ContentSize ContentLengthToContentSize(double contentLength)
        {
            // Uses exact comparison with the derived lengths. With ContentSizeMax at 300, 69 gives
            // Small, 146 gives Medium and 300 gives Large; any other length, such as 100, gives
            // Auto.
            return GetContentLength(ContentSize.Small) == contentLength ? ContentSize.Small :
                GetContentLength(ContentSize.Medium) == contentLength ? ContentSize.Medium :
                GetContentLength(ContentSize.Large) == contentLength ? ContentSize.Large :
                ContentSize.Auto;
        }

        /// <summary>
        /// Converts a size to pixels. Auto with a tile uses that tile's initial length for the
        /// axis. When that length is NaN, it uses the layout thickness on the axis that does not
        /// grow, or otherwise the actual length. Without a tile, Auto, Any and Large all give
        /// ContentSizeMax.
        /// </summary>
        public static double GetContentLength(ContentSize contentSize, TileControl tileControl = null, bool forWidth = true)
        {
            // size is auto so get actual size
            if (ContentSize.Auto == contentSize && tileControl != null)
            {
                double result;

                if (forWidth)
                {
                    result = tileControl.initialWidth;

                    if (Double.IsNaN(result))
                    {

                        // vertical orientation so it is not going to grow - use size of the container
                        if (UIOrientation.Vertical == tileControl.ControlInfo.ControlGroup.Layout.Orientation)
                        {
                            // The thickness is itself a ContentSize, so this call resolves it to
                            // pixels. A thickness of Auto resolves to ContentSizeMax because no
                            // tile is passed.
                            result = GetContentLength(tileControl.ControlInfo.ControlGroup.Layout.Thickness);
                        }
                        else
                        {
                            result = tileControl.ActualWidth;
                        }
                    }

                    return result;
                }

                result = tileControl.initialHeight;

                if (Double.IsNaN(result))
                {
                    // horizontal orientation so it is not going to grow - use size of the container
                    if (UIOrientation.Horizontal == tileControl.ControlInfo.ControlGroup.Layout.Orientation)
                    {
                        result = GetContentLength(tileControl.ControlInfo.ControlGroup.Layout.Thickness);
                    }
                    else
                    {
                        result = tileControl.ActualHeight;
                    }
                }

                return result;
            }

            // The sizes tile into one Large edge using 8-pixel gaps.
            if (ContentSize.Tiny == contentSize)
            {
                // Eight Tiny tiles with seven gaps fill Large: (300 − 56) / 8 = 30.5.
                return (ContentSizeMax - 7 * 8) / 8;
            }

            if (ContentSize.Small == contentSize)
            {
                // Four Small tiles with three gaps: (300 − 24) / 4 = 69.
                return (ContentSizeMax - 3 * 8) / 4;
            }

            if (ContentSize.Medium == contentSize)
            {
                // Two Medium tiles with one gap: (300 − 8) / 2 = 146.
                return (ContentSizeMax - 8) / 2;
            }

            // Reached by Large, by Auto without a tile, by Any, and by any other value.
            return ContentSizeMax;
        }

        private ContentSize GetMinAllowedContentSize(bool forWidth)
        {
            // Returns Auto when the tile's Auto length is at most the Small length (69 at the
            // default maximum). Otherwise it returns the smallest supported size of Small and
            // Medium, falling back to Large.
            ContentSize values = forWidth ? supportedContentWidth : supportedContentHeight;

            // auto is not bigger than the smallest size
            if (TileControl.GetContentLength(ContentSize.Auto, this, forWidth) <= TileControl.GetContentLength(ContentSize.Small))
            {
                return ContentSize.Auto;
            }

            // return corresponding value
            return // order: Small, Medium, Large
                values.HasFlag(ContentSize.Small) ? ContentSize.Small :
                values.HasFlag(ContentSize.Medium) ? ContentSize.Medium :
                ContentSize.Large;
        }

        private ContentSize GetMaxAllowedContentSize(bool forWidth)
        {
            // Returns Auto when the Auto length already reaches the Large length (300 at the
            // default maximum). Otherwise it returns the largest supported size, where Any counts
            // as supporting Large, with Small as the fallback.
            ContentSize values = forWidth ? this.supportedContentWidth : this.supportedContentHeight;

            // auto is bigger than any size
            if (TileControl.GetContentLength(ContentSize.Auto, this, forWidth) >= TileControl.GetContentLength(ContentSize.Large))
            {
                return ContentSize.Auto;
            }

            // return corresponding value
            return // order: Large, Medium, Small
                values.HasFlag(ContentSize.Large) || values.HasFlag(ContentSize.Any) ? ContentSize.Large :
                values.HasFlag(ContentSize.Medium) ? ContentSize.Medium :
                ContentSize.Small;
        }

        // change layout
        public void OnLayoutChanged(UILayout layout)
        {
            // A vertical group fixes the width to its thickness and leaves the height free (Any);
            // a horizontal group does the reverse.
            ContentSize width = layout.Orientation == UIOrientation.Vertical
                        ? layout.Thickness
                        : ContentSize.Any;
            ContentSize height = layout.Orientation == UIOrientation.Vertical
                        ? ContentSize.Any
                        : layout.Thickness;

            OnSizeChanged(width, height);
        }

        // auto-collapse menus timer
        private void AutoCollapse(object sender, EventArgs e)
        {
            // Only the left strip is collapsed. The visible field and the top strip are unchanged,
            // and the LeftMenuVisibility setter stops the timer.
            LeftMenuVisibility = Visibility.Collapsed;
        }

        private void ToggleTopLeftMenus()
        {
            // There are four cases: shown and unpinned pins the strips; shown and pinned unpins
            // and hides them; hidden and pinned only unpins; hidden and unpinned pins and shows
            // them. The timer then runs exactly while the strips are pinned.
            if (visible == Visibility.Visible)
            {
                if (!menusPinned)
                {
                    menusPinned = true;
                }
                else
                {
                    menusPinned = false;
                    TopLeftMenusVisibility = Visibility.Collapsed;
                }
            }
            else
            {
                if (menusPinned)
                {
                    menusPinned = false;
                }
                else
                {
                    menusPinned = true;
                    TopLeftMenusVisibility = Visibility.Visible;
                }
            }

            // whenever we show/hide menus, refresh auto-collapse timer
            if (menusPinned)
            {
                autoCollapseTimer.Start();
            }
            else
            {
                autoCollapseTimer.Stop();
            }
        }

        // context menu
        protected override void OnContextMenuOpening(ContextMenuEventArgs e)
        {
            // Right-click toggles pinning. Handled stops any context menu from opening.
            ToggleTopLeftMenus();
            e.Handled = true;
        }

        protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            // move to top
            ((dynamic)ControlInfo.ControlGroup).BringToTop(this);

            // BringToTop is bound at run time through dynamic, so the group object must provide it
            // for a TileControl argument. Focus then shows the strips as a mouse enter would; the
            // handler ignores its null arguments.
            TileMouseEnter(null, null);

            base.OnGotKeyboardFocus(e);
        }

        protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            // mouse is not over the tile
            if (!this.IsMouseOver)
            {
                // Strips stay up while the pointer is still over the tile.
                TileMouseLeave(null, null);
            }

            base.OnLostKeyboardFocus(e);
        }

        #region ---  Events  ---

        /// <summary>
        /// Pressing on the tile raises it within its group through the same run-time bound call.
        /// </summary>
        private void TileMouseLeftButtonDown(object sender, MouseEventArgs e)
        {
            ((dynamic)ControlInfo.ControlGroup).BringToTop(this);
        }

        private void TileMouseLeftButtonUp(object sender, MouseEventArgs e)
        {
        }

        private void TileDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Alt+double-click flips the maximize button first and then runs the same handler, so
            // the button and the state change together.
            if ((Keyboard.Modifiers & ModifierKeys.Alt) != 0)
            {
                this.tileTop.maximizeButton.IsChecked = !this.tileTop.maximizeButton.IsChecked;
                this.OnMaximize(sender, null);

                e.Handled = true;
            }
        }

        private void TileMouseEnter(object sender, MouseEventArgs e)
        {
            // A locked group never shows strips on hover.
            if (!ControlInfo.ControlGroup.IsLocked)
            {
                // pop topLeft always if we are in 'pinned mode'
                if (menusPinned)
                {
                    autoCollapseTimer.Stop();

                    // In pinned mode only the left strip is re-shown, and the ten-second countdown
                    // restarts.
                    LeftMenuVisibility = Visibility.Visible;

                    autoCollapseTimer.Interval = TimeSpan.FromSeconds(10);
                    autoCollapseTimer.Start();
                }
                else
                {
                    TopLeftMenusVisibility = Visibility.Visible;
                }
            }
        }

        private void TileMouseLeave(object sender, MouseEventArgs e)
        {
            // Strips are kept while pinned or while the shared size menu is open, so a menu opened
            // from a strip does not lose its strip.
            if (!menusPinned && !sizeContextMenu.IsOpen)
            {
                TopLeftMenusVisibility = Visibility.Collapsed;
            }
        }

        #endregion

        #region ---  Animation  ---

        /// <summary>
        /// Fixed palette that RandomBrush picks from.
        /// </summary>
        private static readonly Color[] colors = new Color[]
        {
            UIColorConverter.ToColor(0xff261300),
            UIColorConverter.ToColor(0xff380000),
            UIColorConverter.ToColor(0xff40002E),
            UIColorConverter.ToColor(0xff250040),
            UIColorConverter.ToColor(0xff180052),
            UIColorConverter.ToColor(0xff001940),
            UIColorConverter.ToColor(0xff004050),
            UIColorConverter.ToColor(0xff003E00),
            UIColorConverter.ToColor(0xff128425),
            UIColorConverter.ToColor(0xffC35D15),
            UIColorConverter.ToColor(0xff9E1716),
            UIColorConverter.ToColor(0xff9E165B),
            UIColorConverter.ToColor(0xff57169A),
            UIColorConverter.ToColor(0xff16499A),
            UIColorConverter.ToColor(0xff4294DE),
            UIColorConverter.ToColor(0xff008E8E),
            UIColorConverter.ToColor(0xff7BAD18),
            UIColorConverter.ToColor(0xffC69408),
            UIColorConverter.ToColor(0xffDE4AAD),
        };

        /// <summary>
        /// Each read builds a new brush from a color picked uniformly by the shared static Random.
        /// </summary>
        private Brush RandomBrush
        {
            get
            {
                return new SolidColorBrush(colors[random.Next(colors.Length)]);
            }
        }

        // update maximize button, depending on actual size
        private void UpdateMaximizeState()
        {
            // Treats the tile as maximized when both current sizes equal what maximizing would
            // choose. An Auto maximum is mapped back to Large or Medium when the Auto length
            // equals those lengths exactly. So a tile set to Large whose Auto length is 300 still
            // counts as maximized.
            bool maximized = this.maximized;

            // new sizes
            ContentSize actualSettingsWidth = this.currentWidth;
            ContentSize actualSettingsHeight = this.currentHeight;

            // convert auto to minimum maximized size
            ContentSize autoSettingsWidth = GetMaxAllowedContentSize(true);

            if (actualSettingsWidth != autoSettingsWidth && ContentSize.Auto == autoSettingsWidth)
            {
                double actualWidth = TileControl.GetContentLength(autoSettingsWidth, this, true);

                if (actualWidth == TileControl.GetContentLength(ContentSize.Large))
                {
                    autoSettingsWidth = ContentSize.Large;
                }
                else if (actualWidth == TileControl.GetContentLength(ContentSize.Medium))
                {
                    autoSettingsWidth = ContentSize.Medium;
                }
            }

            ContentSize autoSettingsHeight = GetMaxAllowedContentSize(false);

            if (autoSettingsHeight != actualSettingsHeight && ContentSize.Auto == autoSettingsHeight)
            {
                double actualHeight = TileControl.GetContentLength(autoSettingsHeight, this, false);

                if (actualHeight == TileControl.GetContentLength(ContentSize.Large))
                {
                    autoSettingsHeight = ContentSize.Large;
                }
                else if (actualHeight == TileControl.GetContentLength(ContentSize.Medium))
                {
                    autoSettingsHeight = ContentSize.Medium;
                }
            }

            // now we can determine if we are in maximized mode or not
            if (actualSettingsWidth == autoSettingsWidth && actualSettingsHeight == autoSettingsHeight)
            {
                maximized = true;
            }
            else
            {
                maximized = false;
            }

            // The button is flipped rather than set, and only when the computed state changes, so
            // it follows the flag as long as the two agreed before.
            if (maximized != this.maximized)
            {
                this.maximized = maximized;
                this.tileTop.maximizeButton.IsChecked = !this.tileTop.maximizeButton.IsChecked;
            }
        }

        /// <summary>
        /// Completion handler for hiding or showing the top strip. Clearing the animation and
        /// storing To as a local value keeps the final size after FillBehavior.Stop.
        /// </summary>
        private void HMoveDown(object sender, EventArgs eventArgs)
        {
            // apply value
            tileTop.BeginAnimation(TileControl.HeightProperty, null);
            tileTop.Height = this.heightAnimationDown.To.Value;
        }

        private void WMoveDown(object sender, EventArgs eventArgs)
        {
            // apply value
            tileLeft.BeginAnimation(TileControl.WidthProperty, null);
            // Same pattern for the left strip's width.
            tileLeft.Width = widthAnimationDown.To.Value;
        }
        private void WMoveUp(object sender, EventArgs eventArgs)
        {
            // apply value
            this.BeginAnimation(TileControl.WidthProperty, null);
            // Same pattern for the whole tile's width; HMoveUp below does it for the height.
            this.Width = widthAnimationUp.To.Value;
        }

        // apply width selected from the context menu
        private void OnWidth(object sender, RoutedEventArgs e)
        {
            // The item's Tag carries the ContentSize that OnChangeWidth stored in it.
            MenuItem item = (MenuItem)e.Source;

            // set & apply
            this.currentWidth = (ContentSize)item.Tag;
            // true persists the new width under the Settings key.
            AnimateResize(true);

            // keep height the same as width
            if (this.uiControlFlags.HasFlag(UIControlFlags.LockWidthHeight))
            {
                // With LockWidthHeight the height follows, so both axes keep the same ContentSize.
                this.currentHeight = this.currentWidth;
                AnimateHeight(true);
            }

            // Re-evaluates maximized, because a manual size may equal or leave the maximum.
            UpdateMaximizeState();
        }

        /// <summary>
        /// Records the layout limits and applies them once loaded; before that, the deferred
        /// start-up work applies them. With LockWidthHeight, a width change also sets the height
        /// and returns, ignoring the height argument.
        /// </summary>
        private void OnSizeChanged(ContentSize width, ContentSize height)
        {
            // apply new width
            if (width != this.pendingWidth)
            {
                this.pendingWidth = width;

                if (this.IsLoaded)
                {
                    AnimateResize(false);
                }

                if (this.uiControlFlags.HasFlag(UIControlFlags.LockWidthHeight))
                {
                    this.pendingHeight = this.pendingWidth;
                    if (this.IsLoaded)
                    {
                        AnimateHeight(false);
                    }
                    return;
                }
            }

            // now check height
            if (height != this.pendingHeight)
            {
                this.pendingHeight = height;

                if (this.IsLoaded)
                {
                    AnimateHeight(false);
                }
            }
        }

        // resize tile - animate width
        private void AnimateResize(bool setSettings = true)
        {
            // get new width
            double resizeToWidth = TileControl.GetContentLength(this.currentWidth, this);

            // do not shrink beyond limit imposed by supportedContentWidth flags
            if (ContentSize.Any != this.pendingWidth)
            {
                // Example with ContentSizeMax at 300: a current Large (300) with a supported
                // pending Medium (146) gives 146. A pending Large never grows a smaller size, and
                // an Auto current width always takes the pending length.
                double pendingWidth = TileControl.GetContentLength(this.pendingWidth);

                if (this.currentWidth == ContentSize.Auto || pendingWidth < resizeToWidth
                    && this.supportedContentWidth.HasFlag(this.pendingWidth))
                {
                    resizeToWidth = pendingWidth;
                }
            }

            // allow minimal width, not smaller
            if (Visibility.Visible == this.TopLeftMenusVisibility)
            {
                // Remembers the chosen width so that hiding the left strip can restore it.
                this.tempSettingsWidth = this.currentWidth;

                // The minimum is the top strip's MinWidth, plus the 18-pixel spacing while the
                // left strip is shown.
                double minWidth = this.minWidth + (Visibility.Visible == this.LeftMenuVisibility ? this.spacing : 0);

                if (resizeToWidth < minWidth)
                {
                    resizeToWidth = minWidth;
                }
            }

            // apply immediately
            if (setSettings)
            {
                // Only the ContentSize is saved, not the pixel length.
                this.tileSettings.Set(this.idSettingsWidth, this.currentWidth);
            }

            // animate
            widthAnimationUp.To = new double?(resizeToWidth);
            // Starts from the current actual width, so a resize already in progress continues from
            // where it is.
            widthAnimationUp.From = new double?(this.ActualWidth);

            this.BeginAnimation(TileControl.WidthProperty, widthAnimationUp);
        }

        private void HMoveUp(object sender, EventArgs eventArgs)
        {
            // apply value
            this.BeginAnimation(TileControl.HeightProperty, null);
            this.Height = heightAnimationUp.To.Value;
        }

        // apply height selected from the context menu
        private void OnHeight(object sender, RoutedEventArgs e)
        {
            // Mirror of OnWidth for the height. Both AnimateHeight and AnimateResize use their
            // default here and persist their sizes.
            MenuItem item = (MenuItem)e.Source;

            // set & apply
            this.currentHeight = (ContentSize)item.Tag;
            AnimateHeight();

            if (this.uiControlFlags.HasFlag(UIControlFlags.LockWidthHeight))
            {
                this.currentWidth = this.currentHeight;
                AnimateResize();
            }

            UpdateMaximizeState();
        }

        // resize tile - animate height
        private void AnimateHeight(bool setSettings = true)
        {
            // get new height
            double resizeTo = TileControl.GetContentLength(this.currentHeight, this, false);

            // do not shrink beyond limit imposed by supportedContentHeight enum
            if (ContentSize.Any != this.pendingHeight)
            {
                // The pending height is resolved without the tile, so a pending Auto gives
                // ContentSizeMax here.
                double pendingHeight = TileControl.GetContentLength(this.pendingHeight, null, true);

                // As for width: an Auto current height always takes the pending length. A fixed
                // height takes it only when that length is smaller and supported.
                if (ContentSize.Auto == this.currentHeight || pendingHeight < resizeTo && supportedContentHeight.HasFlag(this.pendingHeight))
                {
                    resizeTo = pendingHeight;
                }
            }

            // allow minimal height, not smaller
            if (Visibility.Visible == this.TopLeftMenusVisibility)
            {
                this.tempSettingsHeight = this.currentHeight;

                // The minimum is the left strip's MinHeight plus the spacing while the top strip
                // shows.
                double minHeight = this.minHeight + (Visibility.Visible == this.TopMenuVisibility ? this.spacing : 0);

                if (resizeTo < minHeight)
                {
                    resizeTo = minHeight;
                }
            }

            // apply immediately
            if (setSettings)
            {
                this.tileSettings.Set(this.idSettingsHeight, this.currentHeight);
            }

            // animate
            this.heightAnimationUp.To = new double?(resizeTo);
            this.heightAnimationUp.From = new double?(this.ActualHeight);
            this.BeginAnimation(TileControl.HeightProperty, this.heightAnimationUp);
        }

        #endregion

        #region ---  Show/hide  ---

        // show/hide top and left menus at once
        private Visibility TopLeftMenusVisibility
        {
            get
            {
                return this.visible;
            }
            set
            {
                // The visible field changes only here. It can read Visible while AutoCollapse has
                // hidden just the left strip, and setting Visible again then does nothing.
                if (this.visible != value)
                {
                    this.visible = value;
                    this.LeftMenuVisibility = value;
                    this.TopMenuVisibility = value;
                }
            }
        }

        #endregion

        #region ---  Size menu  ---

        /// <summary>
        /// The settings action has no effect here.
        /// </summary>
        internal void OnSettings(object sender, RoutedEventArgs e)
        {
        }

        // show menu with supported widths
        internal void OnChangeWidth(object sender, RoutedEventArgs e)
        {
            // One context menu serves both axes, so it is emptied first.
            sizeContextMenu.Items.Clear();

            // For Auto, the checked item is found from the actual length. With the default
            // maximum, 146 checks Medium; a length matching no size maps to Auto, which is checked
            // only if Auto is listed.
            ContentSize selected = ContentSize.Auto == currentWidth
                ? ContentLengthToContentSize(GetContentLength(currentWidth, this, true))
                : currentWidth;

            foreach (ContentSize size in Enum.GetValues(typeof(ContentSize)))
            {
                // Lists each enum value other than Any that HasFlag finds in the supported set, in
                // enum order.
                if (ContentSize.Any != size && supportedContentWidth.HasFlag(size))
                {
                    MenuItem item = new MenuItem();
                    item.Header = size.ToString();
                    item.Tag = size;
                    item.Click += OnWidth;

                    if (size == selected)
                    {
                        item.IsChecked = true;
                    }

                    sizeContextMenu.Items.Add(item);
                }
            }

            // Opening the menu keeps the strips up, because TileMouseLeave checks IsOpen.
            sizeContextMenu.IsOpen = true;
        }

        // show menu with supported heights
        internal void OnChangeHeight(object sender, RoutedEventArgs e)
        {
            // Same as OnChangeWidth for the height axis; the choices go to OnHeight.
            sizeContextMenu.Items.Clear();

            ContentSize selected = ContentSize.Auto == currentHeight
                ? ContentLengthToContentSize(GetContentLength(currentHeight, this, false))
                : currentHeight;

            foreach (ContentSize size in Enum.GetValues(typeof(ContentSize)))
            {
                if (ContentSize.Any != size && supportedContentHeight.HasFlag(size))
                {
                    MenuItem item = new MenuItem();
                    item.Header = size.ToString();
                    item.Tag = size;
                    item.Click += OnHeight;

                    if (size == selected)
                    {
                        item.IsChecked = true;
                    }

                    sizeContextMenu.Items.Add(item);
                }
            }

            sizeContextMenu.IsOpen = true;
        }

        #endregion

        #region ---  Minimize & maximize  ---

        // minimize/maximize
        internal void OnMaximize(object sender, RoutedEventArgs e)
        {
            // Maximizing stores the current sizes in memory and in settings, then takes the
            // largest allowed size on each axis. Restoring goes back to the stored sizes and
            // deletes the keys, so their presence in settings marks a maximized tile at start-up.
            if (maximized)
            {
                // from maximized to saved size
                currentWidth = savedSettingsWidth;
                currentHeight = savedSettingsHeight;

                // remove settings
                tileSettings.RemoveId(idMaximizedWidth);
                tileSettings.RemoveId(idMaximizedHeight);
            }
            else
            {
                // from current to savedSettings
                savedSettingsWidth = currentWidth;
                savedSettingsHeight = currentHeight;

                // save settings
                tileSettings.Set(idMaximizedWidth, savedSettingsWidth);
                tileSettings.Set(idMaximizedHeight, savedSettingsHeight);

                // from savedSettings to maximized size
                currentWidth = GetMaxAllowedContentSize(true);
                currentHeight = GetMaxAllowedContentSize(false);
            }

            // adjust value
            maximized = !maximized;
            // Both calls persist the new current sizes under the Settings keys.
            AnimateResize();
            AnimateHeight();
        }

        #endregion

        #region ---  Remove  ---

        internal void OnRemove(object sender, RoutedEventArgs e)
        {
            // Handlers are detached and the timer stopped before the group destroys the control,
            // so no tick or animation completion reaches the removed tile.
            this.autoCollapseTimer.Stop();

            // detach timer events
            this.autoCollapseTimer.Tick -= this.AutoCollapse;

            // detach animation events
            this.widthAnimationUp.Completed -= this.WMoveUp;
            this.heightAnimationUp.Completed -= this.HMoveUp;
            this.widthAnimationDown.Completed -= this.WMoveDown;
            this.heightAnimationDown.Completed -= this.HMoveDown;

            // detach mouse events
            this.MouseEnter -= this.TileMouseEnter;
            this.MouseLeave -= this.TileMouseLeave;

            this.MouseDoubleClick -= this.TileDoubleClick;
            this.MouseLeftButtonDown -= this.TileMouseLeftButtonDown;
            this.MouseLeftButtonUp -= this.TileMouseLeftButtonUp;

            // The group removes the control described by ControlInfo; the tile does nothing
            // further after this call.
            this.ControlInfo.ControlGroup.Destroy(this.ControlInfo);
        }


        #endregion
    }
}
