using System.Windows.Controls;

namespace Jalvaro.UI
{
	/// <summary>
	/// The title strip of a task window: the program's icon, the window title, the button that
	/// turns direct input on and off, and the close button.
	/// </summary>
	public partial class TaskWindowsTop : UserControl
	{
		public TaskWindowsTop()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Sends the strip's buttons to the task window it belongs to.
		/// </summary>
		public void LoadControlContent(TaskWindowControl control)
		{
			controlLinkButton.Click += control.OnControl;
			closeButton.Click += control.OnClose;
		}
	}
}
