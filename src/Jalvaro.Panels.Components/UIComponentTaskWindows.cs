/*
 * Registers TaskWindowsControl as a component whose descriptor names it TaskWindows and describes
 * it as a tile of taskbar windows.
 */
using Jalvaro.UI;

namespace Jalvaro.UI
{
	[UIComponentAttribute]
	public class UIComponentTaskWindows : UIComponentBase<TaskWindowsControl>
	{
		public override UIComponentDescriptor Descriptor
		{
			get
			{
				var cultureName = this.ComponentInfo.Components.CurrentCulture.Name;
				return new UIComponentDescriptor(
					"TaskWindows",
					"A tile that contains taskbar windows"
					);
			}
		}
	}
}
