/*
 * Holds one control's record: its component info, control, group, optional host and configuration
 * container, fixed at construction except the host. Dispose releases the control and clears every
 * reference, after which the record holds nothing.
 */
using Jalvaro.UI.Component;

namespace Jalvaro.UI
{
	public class UIControlInfo : IUIControlInfo
	{
		private IUIComponentInfo mUIComponentInfo;
		public IUIComponentInfo ComponentInfo
		{
			get { return mUIComponentInfo; }
			private set { mUIComponentInfo = value; }
		}
		/// <summary>
		/// Both read through ComponentInfo, so they work only while it is set; Dispose clears it.
		/// </summary>
		public IUIComponents Components { get { return ComponentInfo.Components; } }
		public IUIComponent Component { get { return ComponentInfo.Component; } }

		private IUIControl mUIControl;
		public IUIControl Control
		{
			get { return mUIControl; }
			private set { mUIControl = value; }
		}

		private IUIControlGroup mUIControlGroup;
		public IUIControlGroup ControlGroup
		{
			get { return mUIControlGroup; }
			private set { mUIControlGroup = value; }
		}

		/// <summary>
		/// The constructor does not set this, so it stays null until assigned from outside.
		/// </summary>
		private IUIControlHost mUIControlHost;
		public IUIControlHost ControlHost
		{
			get { return mUIControlHost; }
			set { mUIControlHost = value; }
		}

		private IItemContainer mConfiguration;
		public IItemContainer Configuration
		{
			get { return mConfiguration; }
			private set { mConfiguration = value; }
		}

		internal UIControlInfo(IUIComponentInfo uiComponentInfo, IUIControl uiControl, IUIControlGroup uiControlGroup, ItemContainer configuration)
		{
			ComponentInfo = uiComponentInfo;
			Control = uiControl;
			ControlGroup = uiControlGroup;
			Configuration = configuration;
		}

		internal void Dispose()
		{
			// The property is cleared before the control's Dispose runs, so the record drops the
			// control even if that call throws.
			var control = Control;
			if (control != null)
			{
				Control = null;
				control.Dispose();
			}

			ComponentInfo = null;
			ControlGroup = null;
			ControlHost = null;
			Configuration = null;
		}
	}
}
