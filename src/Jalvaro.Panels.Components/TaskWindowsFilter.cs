/*
 * User control that only loads its markup through InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;

namespace Jalvaro.UI
{
	public partial class TaskWindowsFilter : System.Windows.Controls.UserControl
	{
		public TaskWindowsFilter()
		{
			InitializeComponent();
		}
	}
}
