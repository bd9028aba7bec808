/*
 * Shows a live thumbnail of one top-level window, with a title strip that slides in while the
 * pointer is over it, and turns mouse clicks into window commands. The constructor wires
 * animations and mouse handlers. OnInitialized fills in the title and process icon, and Loaded
 * points the thumbnail at the window handle and applies the first chrome. ResetControlChrome
 * derives strip visibility, opacity and border from hover, foreground and input-panel state;
 * TopVisibility then animates the strip and, in a horizontal layout, the control height. Click
 * handling records the press time, place and foreground state, then acts on release; while a
 * RemoteWindowInput exists these click handlers are detached.
 */
using Jalvaro.Security;
using Jalvaro.UI;
using Native;
using System;
using System.Diagnostics;
using System.Management;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace Jalvaro.UI
{
	using Process = System.Diagnostics.Process;

	public partial class TaskWindowControl : System.Windows.Controls.UserControl, System.IDisposable
	{
		/// <summary>
		/// Height the title strip animates to when shown. It is also subtracted from the thumbnail
		/// height when the control shrinks in a horizontal layout.
		/// </summary>
		public static readonly double TopAndLeftWide = 28.0;

		/// <summary>
		/// Supplies the group layout, whose orientation decides whether the control height follows
		/// the title strip.
		/// </summary>
		private Jalvaro.UI.IUIControlInfo controlInfo;
		private Jalvaro.UI.IWindowInformation windowInformation;
		/// <summary>
		/// Non-null exactly while the input panel is active; while it exists the click handlers are
		/// removed and the thumbnail stays at full opacity.
		/// </summary>
		private Jalvaro.UI.RemoteWindowInput remoteWindowInput;
		private System.Windows.Media.Animation.DoubleAnimation topVisibilityAnimation;
		private System.Windows.Media.Animation.DoubleAnimation controlHeightAnimation;
		/// <summary>
		/// Set by a left double-click so that the button-up of the second press is ignored; cleared
		/// again at each press.
		/// </summary>
		private bool multiClick;
		/// <summary>
		/// Foreground state captured at press time; the release handler uses it to choose between
		/// minimizing and activating.
		/// </summary>
		private bool clickedActive;
		private bool isForeground;
		/// <summary>
		/// Press time and screen point, compared on release to decide whether the press counts as a
		/// click.
		/// </summary>
		private System.DateTime clickTime;
		private System.Windows.Point clickPoint;
		
		public IntPtr Hwnd
		{
			get
			{
				return this.windowInformation.Handle;
			}
		}

		/// <summary>
		/// Setting an unchanged value does nothing; a change re-derives the chrome.
		/// </summary>
		public bool IsForeground
		{
			get
			{
				return isForeground;
			}
			set
			{
				if (value != isForeground)
				{
					isForeground = value;
					ResetControlChrome();
				}
			}
		}

		/// <summary>
		/// Backed by the strip's IsEnabled flag rather than its Visibility, so the strip stays in
		/// layout and its height can animate between 0 and TopAndLeftWide.
		/// </summary>
		public System.Windows.Visibility TopVisibility
		{
			get
			{
				if (!this.taskWindowsTop.IsEnabled)
				{
					return System.Windows.Visibility.Collapsed;
				}
				else
				{
					return System.Windows.Visibility.Visible;
				}
			}
			set
			{
				bool target = System.Windows.Visibility.Visible == value;
				if (target == this.taskWindowsTop.IsEnabled)
				{
					return;
				}
				// The flag flips before the animation starts, so AnimatedHeightSize below already
				// sees the new visibility.
				this.taskWindowsTop.IsEnabled = target;
				if (target)
				{
					// Each animation starts from the strip's current height, so reversing partway
					// continues from where the strip is.
					this.topVisibilityAnimation.From = this.taskWindowsTop.Height;
					this.topVisibilityAnimation.To = TopAndLeftWide;
					this.taskWindowsTop.BeginAnimation(System.Windows.Controls.StackPanel.HeightProperty, this.topVisibilityAnimation);
				}
				else
				{
					this.topVisibilityAnimation.From = this.taskWindowsTop.Height;
					this.topVisibilityAnimation.To = 0.0;
					this.taskWindowsTop.BeginAnimation(System.Windows.Controls.StackPanel.HeightProperty, this.topVisibilityAnimation);
				}
				// Only a horizontal layout sizes the whole control to the thumbnail, so only there
				// does the control height follow the strip.
				if (this.controlInfo.ControlGroup.Layout.Orientation == Jalvaro.UI.UIOrientation.Horizontal)
				{
					AnimatedHeightSize();
				}
			}
		}
		
		public TaskWindowControl(Jalvaro.UI.IUIControlInfo controlInfo, Jalvaro.UI.IWindowInformation windowInformation)
		{
			// Throws NotImplementedException whenever Sign.IsMatch rejects the executing assembly,
			// so no control is built in that case; the window list catches this and leaves the
			// window out.
			if (!Sign.IsMatch(Assembly.GetExecutingAssembly(), null))
			{
				throw new NotImplementedException();
			}

			this.controlInfo = controlInfo;
			this.windowInformation = windowInformation;
			
			InitializeComponent();

			this.taskWindowsTop.LoadControlContent(this);
			// The strip starts disabled, which TopVisibility reads as Collapsed.
			this.taskWindowsTop.IsEnabled = false;

			this.topVisibilityAnimation = new System.Windows.Media.Animation.DoubleAnimation();
			// FillBehavior.Stop releases the property when an animation ends; the Completed
			// handlers then store the end value as the local value.
			this.topVisibilityAnimation.FillBehavior = System.Windows.Media.Animation.FillBehavior.Stop;
			this.topVisibilityAnimation.Completed += TopVisibilityAnimation_Completed;
			this.controlHeightAnimation = new System.Windows.Media.Animation.DoubleAnimation();
			this.controlHeightAnimation.FillBehavior = System.Windows.Media.Animation.FillBehavior.Stop;
			this.controlHeightAnimation.Completed += ControlHeightAnimation_Completed;

			this.topVisibilityAnimation.Duration = this.controlHeightAnimation.Duration = TimeSpan.FromMilliseconds(200.0);

			this.Loaded += TaskWindowControl_Loaded;
			this.MouseEnter += TaskWindowControl_MouseEnter;
			this.MouseLeave += TaskWindowControl_MouseLeave;
			this.PreviewMouseLeftButtonDown += TaskWindowControl_PreviewMouseLeftButtonDown;
			this.MouseLeftButtonUp += TaskWindowControl_MouseLeftButtonUp;
			this.MouseDoubleClick += TaskWindowControl_MouseDoubleClick;
			this.thumbnail.SizeChanged += Thumbnail_SizeChanged;
		}
		
		/// <summary>
		/// Keeps the strip as wide as the thumbnail. While the control-link button shows, the
		/// process icon is hidden once the width falls below the ExtraLarge content length.
		/// </summary>
		private void Thumbnail_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
		{
			this.taskWindowsTop.Width = e.NewSize.Width;
			if (this.taskWindowsTop.controlLinkButton.Visibility == System.Windows.Visibility.Visible)
			{
				if (e.NewSize.Width < Jalvaro.UI.TileControl.GetContentLength(ContentSize.ExtraLarge, null, true))
				{
					this.taskWindowsTop.processIconImage.Visibility = System.Windows.Visibility.Collapsed;
				}
				else
				{
					this.taskWindowsTop.processIconImage.Visibility = System.Windows.Visibility.Visible;
				}
			}
		}

		protected override void OnInitialized(EventArgs e)
		{
			base.OnInitialized(e);
			// Falls back to the process name when the window title is null or empty.
			this.taskWindowsTop.titleTextBlock.Text = (string.IsNullOrEmpty(this.windowInformation.Title) == false) ? this.windowInformation.Title : this.windowInformation.ProcessInfo.Process.ProcessName;
			ValidateVisibility();
			IntPtr hIcon = IntPtr.Zero;
			try
			{
				// Any failure getting or converting the icon is ignored and leaves the image
				// without a source.
				hIcon = Native.Shell.GetIcon(this.windowInformation.ProcessInfo.FullPath, true);
				if (IntPtr.Zero != hIcon)
				{
					this.taskWindowsTop.processIconImage.Source = Imaging.CreateBitmapSourceFromHIcon(hIcon, System.Windows.Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
				}
			}
			catch
			{
			}
			finally
			{
				// The native icon handle is destroyed whether or not the conversion succeeded.
				if (IntPtr.Zero != hIcon)
				{
					try
					{
						Native.Shell.DestroyIcon(hIcon);
					}
					catch
					{
					}
				}
			}
		}
		
		private void TaskWindowControl_Loaded(object sender, System.Windows.RoutedEventArgs e)
		{
			// Runs once: the handler detaches itself so later reloads do not repeat this setup.
			this.Loaded -= TaskWindowControl_Loaded;
			ResetInputPanel(false);
			this.thumbnail.Target = this.windowInformation.Handle;

			// IsForeground only refreshes the chrome on a change from its initial false, so the
			// other branch calls ResetControlChrome directly; either way the chrome is applied
			// once on load.
			if (this.windowInformation.Handle == Native.User32.GetForegroundWindow())
			{
				this.IsForeground = true;
			}
			else
			{
				ResetControlChrome();

			}
		}
		
		/// <summary>
		/// Called by the window list when the window is reported again or its title changes;
		/// re-reads the title with the same fallback as initialization and refreshes the thumbnail.
		/// </summary>
		public void Refresh()
		{
			this.taskWindowsTop.titleTextBlock.Text = (string.IsNullOrEmpty(this.windowInformation.Title) == false) ? this.windowInformation.Title : this.windowInformation.ProcessInfo.Process.ProcessName;
			ValidateVisibility();
			this.thumbnail.Refresh();
		}

		private void ValidateVisibility()
		{
		}

		/// <summary>
		/// Animates the control's height to the thumbnail height, less the strip height while the
		/// strip is visible; for example, a 150 px thumbnail with the strip shown gives a target of
		/// 122.
		/// </summary>
		private void AnimatedHeightSize()
		{
			double height = this.thumbnail.ActualHeight;
			if (TopVisibility == Visibility.Visible)
			{
				height -= TopAndLeftWide;
			}
			this.controlHeightAnimation.To = height;
			this.controlHeightAnimation.From = this.ActualHeight;
			this.BeginAnimation(System.Windows.FrameworkElement.HeightProperty, this.controlHeightAnimation);
		}

		/// <summary>
		/// Shows the strip only while the pointer is over the control. The foreground window gets
		/// full opacity and a 2 px border; other windows get no border and 0.7 opacity, or full
		/// opacity while the input panel is active.
		/// </summary>
		private void ResetControlChrome()
		{
			if (this.IsMouseOver)
			{
				this.TopVisibility = System.Windows.Visibility.Visible;
			}
			else
			{
				this.TopVisibility = System.Windows.Visibility.Collapsed;
			}
			if (this.IsForeground)
			{
				this.thumbnail.Opacity = 1.0;
				this.border.BorderThickness = new System.Windows.Thickness(2.0);
			}
			else
			{
				if (null == this.remoteWindowInput)
				{
					this.thumbnail.Opacity = 0.7;
				}
				else
				{
					this.thumbnail.Opacity = 1.0;
				}
				this.border.BorderThickness = new System.Windows.Thickness(0.0);
			}
		}
		
		/// <summary>
		/// With setToggle true, creates the input panel once and detaches the three click handlers,
		/// so clicks no longer activate, minimize or maximize the window. With false, disposes any
		/// panel and reattaches them. Creating twice or releasing with no panel does nothing, so
		/// the handlers are never attached twice. Opacity is not updated here; it changes at the
		/// next ResetControlChrome.
		/// </summary>
		private void ResetInputPanel(bool setToggle)
		{
			if (setToggle)
			{
				if (null == this.remoteWindowInput)
				{
					this.remoteWindowInput = new Jalvaro.UI.RemoteWindowInput(this);
					this.remoteWindowInput.Hwnd = this.windowInformation.Handle;
					this.PreviewMouseLeftButtonDown -= this.TaskWindowControl_PreviewMouseLeftButtonDown;
					this.MouseLeftButtonUp -= this.TaskWindowControl_MouseLeftButtonUp;
					this.MouseDoubleClick -= this.TaskWindowControl_MouseDoubleClick;
				}
			}
			else if (null != this.remoteWindowInput)
			{
				this.remoteWindowInput.Dispose();
				this.remoteWindowInput = null;
				this.PreviewMouseLeftButtonDown += this.TaskWindowControl_PreviewMouseLeftButtonDown;
				this.MouseLeftButtonUp += this.TaskWindowControl_MouseLeftButtonUp;
				this.MouseDoubleClick += this.TaskWindowControl_MouseDoubleClick;
			}
		}

		/// <summary>
		/// Stores the animation's target as the strip's local height, since FillBehavior.Stop would
		/// otherwise return the strip to its earlier value.
		/// </summary>
		private void TopVisibilityAnimation_Completed(object sender, EventArgs e)
		{
			this.topVisibilityAnimation.BeginAnimation(StackPanel.HeightProperty, null);
			this.taskWindowsTop.Height = this.topVisibilityAnimation.To.Value;
		}
		
		/// <summary>
		/// As for the strip: clears the height animation and keeps its end value as the control's
		/// height.
		/// </summary>
		private void ControlHeightAnimation_Completed(object sender, EventArgs e)
		{
			this.BeginAnimation(FrameworkElement.HeightProperty, null);
			this.Height = this.controlHeightAnimation.To.Value;
		}


		/// <summary>
		/// Toggles the input panel, opening it when none exists and closing it otherwise.
		/// </summary>
		public void OnControl(object sender, RoutedEventArgs e)
		{
			this.ResetInputPanel(null == this.remoteWindowInput);
		}

		public void OnClose(object sender, RoutedEventArgs e)
		{
			// PostMessage queues a WM_SYSCOMMAND with a fixed command code to the window and
			// returns without waiting for it to be handled.
			Native.User32.PostMessage(this.windowInformation.Handle, Native.User32.WM_SYSCOMMAND, new IntPtr(61536), IntPtr.Zero);
		}
		
		private void TaskWindowControl_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
		{
			ResetControlChrome();
		}

		private void TaskWindowControl_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
		{
			ResetControlChrome();
		}
		
		/// <summary>
		/// Records everything the release handler compares against; a new press also clears
		/// multiClick.
		/// </summary>
		private void TaskWindowControl_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			this.multiClick = false;
			this.clickedActive = this.isForeground;
			this.clickTime = System.DateTime.Now;
			this.clickPoint = this.PointToScreen(e.GetPosition(this));
		}

		/// <summary>
		/// Launches another instance of the window's program with the same arguments. The path
		/// comes from StartInfo.FileName, or else from the main module; WMI supplies the running
		/// command line. Failures are swallowed: a failed argument lookup does not stop the launch,
		/// and a failed path lookup starts nothing.
		/// </summary>
		private void StartNewCopy()
		{
			try
			{
				string processFilePath = this.windowInformation.ProcessInfo.Process.StartInfo.FileName;
				if (string.IsNullOrEmpty(processFilePath))
				{
					try
					{
						processFilePath = this.windowInformation.ProcessInfo.Process.MainModule.FileName;
					}
					catch
					{
					}
				}
				if (!string.IsNullOrEmpty(processFilePath))
				{
					string arguments = string.Empty;
					try
					{
						string query = "SELECT CommandLine FROM Win32_Process WHERE ProcessId = " + this.windowInformation.ProcessInfo.Process.Id;
						using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
						using (ManagementObjectCollection results = searcher.Get())
						{
							if (results.Count != 0)
							{
								using (ManagementObjectCollection.ManagementObjectEnumerator enumerator = results.GetEnumerator())
								{
									// Only the first result is read, because the query names a
									// single process id.
									enumerator.MoveNext();
									arguments = enumerator.Current["CommandLine"] as string;
									// Drops the program path, quoted or not, and keeps the rest. For
									// example, "C:\a.exe" -x "b c" gives -x "b c".
									int end = arguments.StartsWith("\"") ? arguments.IndexOf('"', 1) : arguments.IndexOf(' ');
									// An end of -1 means an unquoted path with nothing after it,
									// such as a.exe alone, so no arguments remain.
									arguments = (end < 0) ? string.Empty : arguments.Substring(end + 1).Trim();
								}
							}
						}
					}
					catch
					{
					}
					Process.Start(processFilePath, arguments);
				}
			}
			catch
			{
			}
		}
		
		/// <summary>
		/// Acts only on a single click with a known target, and Shift starts a new copy instead.
		/// Otherwise the release must lie within 5 px of the press point on each axis and come
		/// within 250 ms. Pressing at (100,100) and releasing at (104,97) counts; releasing at
		/// (106,100) does not.
		/// </summary>
		private void TaskWindowControl_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			if (System.IntPtr.Zero != this.thumbnail.Target && !this.multiClick)
			{
				if ((System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Shift) != ModifierKeys.None)
				{
					StartNewCopy();
					return;
				}
				System.Windows.Point position = this.PointToScreen(Mouse.GetPosition(this));
				System.Windows.Rect rect = new System.Windows.Rect(this.clickPoint.X, this.clickPoint.Y, 0.0, 0.0);
				rect.Inflate(5.0, 5.0);
				if (rect.Contains(position))
				{
					System.DateTime now = System.DateTime.Now;
					if ((now - this.clickTime).TotalMilliseconds <= 250)
					{
						// A minimized window gets a WM_SYSCOMMAND with a fixed code, a window that
						// was in the foreground at press time is minimized, and any other window
						// is brought to the foreground.
						if (Native.User32.IsIconic(this.thumbnail.Target))
						{
							Native.User32.SendMessage(this.windowInformation.Handle, Native.User32.WM_SYSCOMMAND, new IntPtr(61728), IntPtr.Zero);
						}
						else if (this.clickedActive)
						{
							Native.User32.SendMessage(this.windowInformation.Handle, Native.User32.WM_SYSCOMMAND, new System.IntPtr(Native.User32.SC_MINIMIZE), IntPtr.Zero);
						}
						else
						{
							Native.User32.SetForegroundWindow(this.thumbnail.Target);
						}
					}
				}
			}
		}
		
		/// <summary>
		/// A left double-click sets multiClick, brings the window forward and then toggles
		/// maximizing: a maximized window gets a WM_SYSCOMMAND with a fixed code, and any other
		/// window is sent SC_MAXIMIZE.
		/// </summary>
		private void TaskWindowControl_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
			{
				this.multiClick = true;
				if (IntPtr.Zero != this.thumbnail.Target)
				{
					Native.User32.SetForegroundWindow(this.thumbnail.Target);
					if (Native.User32.IsZoomed(this.thumbnail.Target))
					{
						Native.User32.SendMessage(this.windowInformation.Handle, Native.User32.WM_SYSCOMMAND, new System.IntPtr(61728), IntPtr.Zero);
					}
					else
					{
						Native.User32.SendMessage(this.windowInformation.Handle, Native.User32.WM_SYSCOMMAND, new System.IntPtr(Native.User32.SC_MAXIMIZE), IntPtr.Zero);
					}
				}
			}
		}

		#region IDisposable 成员

		/// <summary>
		/// Detaches the animation, mouse and thumbnail handlers and disposes the input panel if one
		/// is open.
		/// </summary>
		public void Dispose()
		{
			this.topVisibilityAnimation.Completed -= TopVisibilityAnimation_Completed;
			this.controlHeightAnimation.Completed -= ControlHeightAnimation_Completed;
			this.MouseEnter -= TaskWindowControl_MouseEnter;
			this.MouseLeave -= TaskWindowControl_MouseLeave;
			this.PreviewMouseLeftButtonDown -= TaskWindowControl_PreviewMouseLeftButtonDown;
			this.MouseLeftButtonUp -= TaskWindowControl_MouseLeftButtonUp;
			this.MouseDoubleClick -= TaskWindowControl_MouseDoubleClick;
			this.thumbnail.SizeChanged -= Thumbnail_SizeChanged;
			if (null != this.remoteWindowInput)
			{
				this.remoteWindowInput.Dispose();
			}
		}
		#endregion
	}
}
