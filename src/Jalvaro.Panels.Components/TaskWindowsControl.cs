/*
 * Hosts the task-windows tile: a wrap panel holding one TaskWindowControl per window reported by
 * WindowMonitor, leaving out this process's own windows and windows listed in UIRemoteTitles.
 * Initialize must run before Loaded, since Loaded reads the control info to lay out and then
 * subscribes to the monitor. Monitor and control-group events are queued onto the dispatcher,
 * where they add, refresh, remove or highlight children. Each layout change or child resize
 * recomputes widthSize and heightSize, which the host reads as InitialWidth and InitialHeight
 * after Invalidate.
 */
using Jalvaro.Security;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Jalvaro.UI
{
	public partial class TaskWindowsControl : System.Windows.Controls.UserControl, IUIControl, System.IDisposable
	{
		private IUIControlInfo controlInfo;
		/// <summary>
		/// NaN until the first layout computes them; reported to the host as the tile's initial
		/// size.
		/// </summary>
		private double widthSize;
		private double heightSize;
		/// <summary>
		/// Handle of the host window, taken once on load.
		/// </summary>
		private System.IntPtr hostHwnd;
		/// <summary>
		/// Prevents subscribing to WindowMonitor twice.
		/// </summary>
		private bool windowMonitorBound;

		public TaskWindowsControl()
		{
			widthSize = double.NaN;
			heightSize = double.NaN;

			// Same assembly check as in the child control: a mismatch throws before anything is
			// built.
			if (!Sign.IsMatch(Assembly.GetExecutingAssembly(), null))
			{
				throw new NotImplementedException();
			}

			InitializeComponent();

			this.Loaded += TaskWindowsControl_Loaded;
		}

		private void TaskWindowsControl_Loaded(object sender, System.Windows.RoutedEventArgs e)
		{
			this.Loaded -= TaskWindowsControl_Loaded;
			var hwndSource = System.Windows.PresentationSource.FromVisual(this) as System.Windows.Interop.HwndSource;
			this.hostHwnd = hwndSource.Handle;

			OnLayoutChange(this.controlInfo.ControlGroup.Layout);

			BindWindowMonitor(true);
		}
		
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

		public string DisplayName
		{
			get
			{
				return string.Empty;
			}
		}

		public uint InitialColor
		{
			get
			{
				return 0x00FFFFFF;
			}
		}

		public double InitialWidth
		{
			get
			{
				return this.widthSize;
			}
		}

		public double InitialHeight
		{
			get
			{
				return this.heightSize;
			}
		}

		public ContentSize SupportedContentWidth
		{
			get
			{
				return ContentSize.Large;
			}
		}

		public ContentSize SupportedContentHeight
		{
			get
			{
				return ContentSize.Large;
			}
		}

		public AllowedOrientation SupportedOrientation
		{
			get
			{
				return AllowedOrientation.Vertical;
			}
		}

		/// <summary>
		/// Must be called before the control loads; subscribes to component events, which Dispose
		/// removes.
		/// </summary>
		public void Initialize(IUIControlInfo uiControlInfo)
		{
			this.controlInfo = uiControlInfo;
			this.controlInfo.Components.Events += Components_Events;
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
		/// Ignores events from other control groups. When raised off the UI thread, the handler
		/// re-queues itself on the dispatcher with the same arguments and returns, so layout code
		/// runs only on the UI thread.
		/// </summary>
		private void Components_Events(object publisher, System.Enum eventEnum, object data)
		{
			if ((publisher as IUIControlGroup) != this.controlInfo.ControlGroup)
			{
				return;
			}
			if (!this.CheckAccess())
			{
				this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new SendOrPostCallback((e) =>
				{
					this.Components_Events(publisher, eventEnum, data);
				}), null);
				return;
			}
			if (eventEnum is Jalvaro.UI.UIControlGroupEvent)
			{
				switch ((Jalvaro.UI.UIControlGroupEvent)eventEnum)
				{
					case Jalvaro.UI.UIControlGroupEvent.LayoutChange:
						this.OnLayoutChange((Jalvaro.UI.UILayout)data);
						break;
					case Jalvaro.UI.UIControlGroupEvent.Hide:
						this.OnVisibilityChange(false);
						break;
					case Jalvaro.UI.UIControlGroupEvent.Show:
						this.OnVisibilityChange(true);
						break;
				}
			}
		}

		/// <summary>
		/// Binding twice subscribes only once thanks to windowMonitorBound; unbinding always
		/// removes the handler and clears the flag.
		/// </summary>
		private void BindWindowMonitor(bool bind)
		{
			if (bind)
			{
				if (!windowMonitorBound)
				{
					windowMonitorBound = true;
					WindowMonitor.Events += WindowMonitor_WindowEvents;
				}
			}
			else
			{
				windowMonitorBound = false;
				WindowMonitor.Events -= WindowMonitor_WindowEvents;
			}
		}

		/// <summary>
		/// Hiding the group stops monitoring and hides every thumbnail; showing it resumes both.
		/// </summary>
		private void OnVisibilityChange(bool visibility)
		{
			if (visibility)
			{
				BindWindowMonitor(true);
			}
			else
			{
				BindWindowMonitor(false);
			}
			foreach (Jalvaro.UI.TaskWindowControl taskWindowControl in this.wrapPanel.Children)
			{
				taskWindowControl.thumbnail.IsVisible = visibility;
			}
		}
		
		/// <summary>
		/// Gives each child a right and bottom margin of 4, then sums the children along the
		/// stacking axis and adds 4 more. For example, two 100 px children give (100+0+4)*2+4 =
		/// 212. With no children the length is 50. The host is then told to re-read the size.
		/// </summary>
		private void OnLayoutChange(Jalvaro.UI.UIOrientation orientation)
		{
			if (orientation == Jalvaro.UI.UIOrientation.Vertical)
			{
				if (this.wrapPanel.Children.Count != 0)
				{
					double height = 0;
					foreach (FrameworkElement item in this.wrapPanel.Children)
					{
						item.Margin = new Thickness(0, 0, 4, 4);
						height += item.ActualHeight + item.Margin.Top + item.Margin.Bottom;
					}
					this.heightSize = height + 4.0;
				}
				else
				{
					this.heightSize = 50.0;
				}
			}
			else
			{
				if (this.wrapPanel.Children.Count != 0)
				{
					double width = 0;
					foreach (FrameworkElement item in this.wrapPanel.Children)
					{
						item.Margin = new Thickness(0, 0, 4, 4);
						width += item.ActualWidth + item.Margin.Left + item.Margin.Right;
					}
					this.widthSize = width + 4.0;
				}
				else
				{
					this.widthSize = 50.0;
				}
			}
			this.controlInfo.ControlHost.Invalidate();
		}

		/// <summary>
		/// Sets the wrap direction across the layout. In a vertical layout, children wrap in rows
		/// and the width is fixed to the group's content length plus 4; in a horizontal layout,
		/// they wrap in columns and the height is fixed. The other axis then comes from the
		/// children.
		/// </summary>
		private void OnLayoutChange(Jalvaro.UI.UILayout layout)
		{
			if (Jalvaro.UI.UIOrientation.Vertical == layout.Orientation)
			{
				if (null != this.wrapPanel)
				{
					this.wrapPanel.Orientation = System.Windows.Controls.Orientation.Horizontal;
				}
				this.widthSize = this.controlInfo.Components.GetContentLength(layout.Thickness) + 4.0;
			}
			else
			{
				if (null != this.wrapPanel)
				{
					this.wrapPanel.Orientation = System.Windows.Controls.Orientation.Vertical;
				}
				this.heightSize = this.controlInfo.Components.GetContentLength(layout.Thickness) + 4.0;
			}
			OnLayoutChange(layout.Orientation);
		}

		/// <summary>
		/// Size callback for a child's thumbnail. In a vertical layout, the width is the smaller of
		/// the group content length and this control's width, less 4. A window more than 2.2 times
		/// as tall as it is wide is shown square; for example, 300x800 is square because 660 &lt;
		/// 800. The horizontal case mirrors this on height. makeActualAvailable is always false.
		/// </summary>
		private void AvailableSize(System.IntPtr hwnd, ref System.Windows.Size size, out bool makeActualAvailable)
		{
			makeActualAvailable = false;
			double length = this.controlInfo.Components.GetContentLength(this.controlInfo.ControlGroup.Layout.Thickness);
			Native.User32.RECT lpRect;
			Native.User32.GetWindowRect(hwnd, out lpRect);

			Jalvaro.UI.TaskWindowControl contrl = null;
			foreach (Jalvaro.UI.TaskWindowControl item in this.wrapPanel.Children)
			{
				if (hwnd == item.Hwnd)
				{
					contrl = item;
					break;
				}
			}

			if (Jalvaro.UI.UIOrientation.Vertical == this.controlInfo.ControlGroup.Layout.Orientation)
			{
				size.Width = Math.Min(length, this.ActualWidth) - 4d;
				if ((lpRect.Width * 2.2) < lpRect.Height)
				{
					size.Height = size.Width;
				}
				// Clears any fixed height so the child sizes to its content.
				contrl.Height = double.NaN;
			}
			else
			{
				double top = 0;
				if (contrl.TopVisibility == Visibility.Visible)
				{
					top = TaskWindowControl.TopAndLeftWide;
				}
				// In a horizontal layout the title strip's height is also removed.
				size.Height = Math.Min(length, this.ActualHeight) - 4d - top;
				if ((lpRect.Height * 2.2) < lpRect.Width)
				{
					size.Width = size.Height;
				}
				contrl.Width = double.NaN;
			}
		}

		/// <summary>
		/// Windows whose title and class both match a UIRemoteTitles entry, ignoring case, are
		/// never shown. A known handle is refreshed. A new handle gets a control wired to
		/// AvailableSize and to layout recomputation; if building that control throws, the window
		/// is left out.
		/// </summary>
		protected virtual void AddorUpdate(System.IntPtr hwnd, Jalvaro.UI.IWindowInformation windowInformation)
		{
			foreach (Jalvaro.UI.TitleAndClass titleClass in Jalvaro.UI.UIRemoteTitles.Items.Values)
			{
				if (System.String.Compare(windowInformation.Title, titleClass.Title, System.StringComparison.OrdinalIgnoreCase) == 0 &&
					System.String.Compare(windowInformation.ClassName, titleClass.ClassName, System.StringComparison.OrdinalIgnoreCase) == 0)
				{
					return;
				}
			}

			foreach (Jalvaro.UI.TaskWindowControl contrl in this.wrapPanel.Children)
			{
				if (hwnd == contrl.Hwnd)
				{
					contrl.Refresh();
					return;
				}
			}
			Jalvaro.UI.TaskWindowControl taskWindowControl;
			try
			{
				taskWindowControl = new Jalvaro.UI.TaskWindowControl(this.controlInfo, windowInformation);
				taskWindowControl.thumbnail.AvailableSize = AvailableSize;
				taskWindowControl.SizeChanged += TaskWindowControl_SizeChanged;
				this.wrapPanel.Children.Add(taskWindowControl);
			}
			catch
			{
			}
		}

		/// <summary>
		/// Any change in a child's size recomputes both axes of the tile size.
		/// </summary>
		private void TaskWindowControl_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			OnLayoutChange(this.controlInfo.ControlGroup.Layout);
		}

		/// <summary>
		/// Unhooks, removes and disposes the child for the handle, recomputing the size in between.
		/// Returning at once keeps the loop from continuing over the changed collection. An unknown
		/// handle does nothing.
		/// </summary>
		protected virtual void Remove(System.IntPtr hwnd)
		{
			foreach (Jalvaro.UI.TaskWindowControl contrl in this.wrapPanel.Children)
			{
				if (hwnd == contrl.Hwnd)
				{
					contrl.SizeChanged -= TaskWindowControl_SizeChanged;
					this.wrapPanel.Children.Remove(contrl);
					OnLayoutChange(this.controlInfo.ControlGroup.Layout.Orientation);
					contrl.Dispose();
					return;
				}
			}
		}
		
		/// <summary>
		/// Marks only the matching child as foreground; a child whose state does not change keeps
		/// its chrome as it is.
		/// </summary>
		private void Foreground(System.IntPtr hwnd)
		{
			foreach (Jalvaro.UI.TaskWindowControl contrl in this.wrapPanel.Children)
			{
				contrl.IsForeground = (hwnd == contrl.Hwnd);
			}
		}
		
		/// <summary>
		/// Each action is queued onto the dispatcher so children are touched only on the UI thread.
		/// Creation and title changes share AddorUpdate and skip windows of this process; close and
		/// activation go by handle only.
		/// </summary>
		private void WindowMonitor_WindowEvents(System.IntPtr hwnd, Jalvaro.UI.WindowAction windowEvent, Jalvaro.UI.IWindowInformation windowInformation)
		{
			switch (windowEvent)
			{
				case Jalvaro.UI.WindowAction.CreatedWindow:
				case Jalvaro.UI.WindowAction.TitleChanged:
					if (windowInformation.ProcessInfo.Process.Id != System.Diagnostics.Process.GetCurrentProcess().Id)
					{
						this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new SendOrPostCallback((e) =>
						{
							this.AddorUpdate(hwnd, windowInformation);
						}), null);
					}
					break;
				case Jalvaro.UI.WindowAction.ClosedWindow:
					this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new SendOrPostCallback((e) =>
					{
						this.Remove(hwnd);
					}), null);
					break;
				case Jalvaro.UI.WindowAction.ActivatedWindow:
					this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new SendOrPostCallback((e) =>
					{
						this.Foreground(hwnd);
					}), null);
					break;
			}
		}

		#region IDisposable 成员

		/// <summary>
		/// Stops monitoring and group events, then disposes and removes every child.
		/// </summary>
		public void Dispose()
		{
			this.BindWindowMonitor(false);
			this.controlInfo.Components.Events -= Components_Events;
			foreach (Jalvaro.UI.TaskWindowControl taskWindowControl in this.wrapPanel.Children)
			{
				taskWindowControl.Dispose();
			}
			this.wrapPanel.Children.Clear();
		}
		#endregion
	}
}
