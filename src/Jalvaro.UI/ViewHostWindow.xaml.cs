using FirstFloor.ModernUI.Windows.Controls;
using System;
using System.Windows;
using System.Windows.Media.Imaging;

namespace Jalvaro.UI
{
	/// <summary>
	/// Interaction logic for ViewHostWindow.xaml
	/// </summary>
	public partial class ViewHostWindow : ModernWindow
	{
		/// <summary>
		/// The view this window hosts.
		/// </summary>
		public IView View
		{
			get; private set;
		}

		public ViewHostWindow(IView view, string iconLocation)
		{
			View = view;
			
			// An icon path is read as a resource stream, either relative or absolute; without one
			// the main window's icon is reused.
			if(!string.IsNullOrEmpty(iconLocation))
			{
				Icon = BitmapFrame.Create(Application.GetResourceStream(new Uri(iconLocation, UriKind.RelativeOrAbsolute)).Stream);
			}
			else
			{
				Icon = Application.Current.MainWindow.Icon;
			}

			// Registered before InitializeComponent so the window's enhancements, built from the
			// view's config, come before its content loads.
			var properties = WindowManager.Add(this);
			properties[WindowEnhancements.Name] = new WindowEnhancements(this, view.Config);

			InitializeComponent();

			//We need to stretch our content into the container.
			view.Control.Width = ContentHolder.Width;
			view.Control.Height = ContentHolder.Height;

			//Enforce a certain dimension. 200 pixels is a nice minimum height to have.
			MinHeight = 200;

			ContentHolder.Content = view.Control;
		}
	}
}
