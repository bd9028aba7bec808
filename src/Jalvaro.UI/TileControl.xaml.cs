/*
 * Implements the two strip visibility properties, using each strip's IsEnabled as its state.
 * Showing a strip records the current size and animates the strip's thickness from its present
 * value to the spacing. Hiding it restores the recorded size and animates the thickness to 0. Each
 * change then re-runs the tile's size animation, because AnimateResize and AnimateHeight add the
 * spacing to the minimum while a strip shows.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;


namespace Jalvaro.UI
{
    public partial class TileControl : System.Windows.Controls.UserControl, IUIControlHost
    {
        private Visibility LeftMenuVisibility
        {
            get
            {
                if (!this.tileLeft.IsEnabled) return Visibility.Collapsed;
                return Visibility.Visible;
            }
            set
            {
                bool enable = (Visibility.Visible == value);

                // Only a real change acts; setting the current state again does nothing.
                if (enable != this.tileLeft.IsEnabled)
                {
                    this.tileLeft.IsEnabled = enable;

                    if (enable)
                    {
                        // show/hide specific controls
                        if (this.uiControlFlags.HasFlag(UIControlFlags.HasSettings))
                        {
                            // Checked at each show, so a flag change made by Invalidate takes
                            // effect the next time the strip appears.
                            this.tileLeft.settingsButton.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            this.tileLeft.settingsButton.Visibility = Visibility.Collapsed;
                        }

                        // width
                        this.tempSettingsWidth = this.currentWidth;

                        widthAnimationDown.From = new double?(this.tileLeft.Width);
                        widthAnimationDown.To = new double?(this.spacing);

                        this.tileLeft.BeginAnimation(TileControl.WidthProperty, widthAnimationDown);
                    }
                    else
                    {
                        // Restores the width saved when the strip was shown or at the last resize,
                        // and stops the pinned-mode timer.
                        this.currentWidth = this.tempSettingsWidth;

                        this.autoCollapseTimer.Stop();

                        widthAnimationDown.From = new double?(this.tileLeft.Width);
                        widthAnimationDown.To = new double?(0);

                        this.tileLeft.BeginAnimation(TileControl.WidthProperty, widthAnimationDown);
                    }

                    // Re-runs the width so that the minimum with or without the spacing applies.
                    this.AnimateResize(false);
                }
            }
        }

        /// <summary>
        /// Visibility of the top strip. It behaves like LeftMenuVisibility on the height axis, and
        /// hiding it also re-applies the width.
        /// </summary>
        private Visibility TopMenuVisibility
        {
            get
            {
                if (!this.tileTop.IsEnabled) return Visibility.Collapsed;
                return Visibility.Visible;
            }
            set
            {
                bool enable = (Visibility.Visible == value);

                if (enable != this.tileTop.IsEnabled)
                {
                    // only one size supported in both directions - nothing to choose from
                    if (enable)
                    {
                        // Counts the enum values whose bits all lie in each supported set. When
                        // both axes have exactly one size, the strip stays hidden and the return
                        // skips the height update.
                        int leftCount = Enum.GetValues(typeof(ContentSize)).Cast<ContentSize>().Count(x => (this.supportedContentWidth & x) == x);
                        int topCount = Enum.GetValues(typeof(ContentSize)).Cast<ContentSize>().Count(x => (this.supportedContentHeight & x) == x);

                        if (1 == leftCount && 1 == topCount)
                        {
                            return;
                        }
                    }

                    this.tileTop.IsEnabled = enable;

                    if (enable)
                    {
                        tempSettingsHeight = currentHeight;

                        heightAnimationDown.From = new double?(this.tileTop.Height);
                        heightAnimationDown.To = new double?(this.spacing);

                        this.tileTop.BeginAnimation(TileControl.HeightProperty, this.heightAnimationDown);
                    }
                    else
                    {
                        // Hiding restores the saved height, as the left strip does for the width.
                        this.currentHeight = this.tempSettingsHeight;

                        heightAnimationDown.From = new double?(this.tileTop.Height);
                        heightAnimationDown.To = new double?(0);

                        this.tileTop.BeginAnimation(TileControl.HeightProperty, heightAnimationDown);
                        this.AnimateResize(false);
                    }

                    this.AnimateHeight(false);
                }
            }
        }
    }
}
