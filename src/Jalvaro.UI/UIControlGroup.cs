using Jalvaro.UI.Component;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Jalvaro.UI
{
	/// <summary>
	/// Holds the live controls of one group keyed by control instance. Each control's saved
	/// ControlIndex gives its display order, and indices are kept dense from 0 so that index N sits
	/// at list position N.
	/// </summary>
	public class UIControlGroup : IUIPrivateControlGroup
	{
		#region Members
		
		/// <summary>
		/// Key under which each control's configuration stores its ushort position.
		/// </summary>
		readonly string CONTROL_INDEX = "ControlIndex";

		private ushort mControlIndex = 0;
		private ConcurrentDictionary<IUIControl, UIControlInfo> mControlInfoTable;
		private IUIComponents mUIComponents;
		private ItemContainer mConfiguration;
		private IUIControlHost mUIControlFocus;
		private IUIControlGroup mOwnerUIControlGroup;
		private UIControlInitialize mUIControlInitialize;
		
		private bool mLock;

		private UILayout mLayout;

		#endregion


		#region Properties


		public IUIControlGroup OwnerUIControlGroup
		{
			get { return mOwnerUIControlGroup; }
			private set { mOwnerUIControlGroup = value; }
		}

		public UIControlInitialize UIControlInitialize
		{
			get { return mUIControlInitialize; }
			set { mUIControlInitialize = value; }
		}

		public IUIPanelPage PanelPage
		{
			get { return null; }
		}

		public string Id
		{
			get { return mConfiguration.Id; }
		}
		
		public bool IsLocked
		{
			get { return mLock; }
			set { mLock = value; }
		}
	
		public UILayout Layout
		{
			get { return mLayout; }
			set { mLayout = value; }
		}
		
		public IEnumerable<IUIControlInfo> Controls
		{
			get { return mControlInfoTable.Values; }
		}

		IUIControlHost IUIControlGroup.Focus
		{
			get { return mUIControlFocus; }
		}
		
		public void SetFocus(IUIControlHost uiControlHost)
		{
			mUIControlFocus = uiControlHost;
		}

		/// <summary>
		/// The tiles sit in the owner's window, so the owner brings one to the top.
		/// </summary>
		public void BringToTop(IUIControlHost uiControlHost)
		{
			OwnerUIControlGroup?.BringToTop(uiControlHost);
		}
		
		#endregion



		#region Properties [Specialized]
	
		public IUIControlInfo this[IUIControl uiControl]
		{
			get
			{
				UIControlInfo controlInfo;
				mControlInfoTable.TryGetValue(uiControl, out controlInfo);
				return controlInfo;
			}
		}

		//These functions shuffle around the configurations, ex. they interchange the indexes with an item and the item before it if one exists.

		public bool MoveUp(IUIControlInfo controlInfo)
		{
			// Relies on indices being dense: with index above 0 the control is never first in the
			// sorted list, so prevInfo is set by the time the match is found.
			ushort index = (ushort)controlInfo.Configuration.Get(CONTROL_INDEX, null);

			if(index != 0)
			{
				var list = GenerateSortedControlInfoList();

				IUIControlInfo prevInfo = null;

				foreach(var info in list)
				{
					if(info == controlInfo)
					{
						// Swaps indices with the previous control, e.g. 3 and 2 become 2 and 3.
						controlInfo.Configuration.Set(CONTROL_INDEX, (ushort)(index - 1));
						prevInfo.Configuration.Set(CONTROL_INDEX, index);
						return true;
					}

					prevInfo = info;
				}
			}

			return false;
		}

		public bool MoveDown(IUIControlInfo controlInfo)
		{
			ushort index = (ushort)controlInfo.Configuration.Get(CONTROL_INDEX, null);

			// With dense indices, Count - 1 is the last position, e.g. 4 controls means index 3
			// cannot move down.
			if(mControlInfoTable.Values.Count - 1 != index)
			{
				var list = GenerateSortedControlInfoList();

				var found = false;

				foreach(var info in list)
				{
					if(info == controlInfo)
					{
						// The swap happens on the control after the match; if none follows, false
						// is returned.
						found = true;
					}
					else if(found)
					{
						controlInfo.Configuration.Set(CONTROL_INDEX, (ushort)(index + 1));
						info.Configuration.Set(CONTROL_INDEX, index);
						return true;
					}
				}
			}

			return false;
		}

		#endregion


		public UIControlGroup(IUIComponents uiComponents, IUIControlGroup owner, ItemContainer config)
		{
			mControlInfoTable = new ConcurrentDictionary<IUIControl, UIControlInfo>();
			mUIComponents = uiComponents;
			OwnerUIControlGroup = owner;
			mConfiguration = config;

			// Groups start locked.
			IsLocked = true;
		}

		private List<KeyValuePair<IUIComponentInfo, ItemContainer>> GenerateSortedComponentContainerList()
		{
			var list = new List<KeyValuePair<IUIComponentInfo, ItemContainer>>();

			if(mConfiguration.Items.Count != 0)
			{
				IUIComponentInfo componentInfo;

				foreach(var item in mConfiguration.Items)
				{
					var componentConfig = item as ItemContainer;

					// Component containers whose Id matches no loaded component are skipped, along
					// with all their controls.
					if(componentConfig != null && ((UIComponents)mUIComponents).TryGetValue(componentConfig.Id, out componentInfo))
					{
						foreach(var controlConfig in componentConfig.Items)
						{
							// Every child of a component container is taken to be a control
							// container.
							list.Add(new KeyValuePair<IUIComponentInfo, ItemContainer>(componentInfo, (ItemContainer)controlConfig));
						}
					}
				}

				//Sorts the found controls.
				list.Sort((item1, item2) => ((ushort)item1.Value.Get(CONTROL_INDEX, null)).CompareTo((ushort)item2.Value.Get(CONTROL_INDEX, null)));
			}

			return list;
		}

		private List<UIControlInfo> GenerateSortedControlInfoList()
		{
			var list = new List<UIControlInfo>(mControlInfoTable.Values);

			//Sorts the existing controls.
			list.Sort((item1, item2) => ((ushort)item1.Configuration.Get(CONTROL_INDEX, null)).CompareTo((ushort)item2.Configuration.Get(CONTROL_INDEX, null)));

			return list;
		}

		
		#region Management

		public void Start()
		{
			// Stop first so a restart never keeps stale controls in the table.
			Stop();
			
			var list = GenerateSortedComponentContainerList();
			// New controls continue numbering after the saved ones, e.g. 3 saved controls means
			// the next new one gets 3.
			mControlIndex = Convert.ToUInt16(list.Count);

			if(list.Count != 0)
			{
				foreach(var entry in list)
				{
					//Create the sorted control components first.
					Create(entry.Key, entry.Value.Id);
				}

				// Saved controls of a component not loaded, or that failed to create, leave gaps:
				// the live ones are numbered densely again, in their order, and new ones follow.
				RedoIndices();
			}
			else
			{
				// With no saved layout, only components marked Startup get a control, each with a
				// fresh id.
				foreach (var componentInfo in mUIComponents.Components)
				{
					//Only start the control component if it has a startup type of "Startup"
					if(UIStartupType.Startup == componentInfo.Attribute.StartupType)
					{
						Create(componentInfo);
					}
				}
			}
			
		}
		
		public void Stop()
		{
			// The controls go but their configuration stays, so the next Start restores them.
			foreach (var controlInfo in mControlInfoTable.Values) 
			{
				Destroy(controlInfo, false);
			}
			
			mControlIndex = 0;
			mControlInfoTable.Clear();
		}
		
		
		public IUIControlInfo Create(IUIComponentInfo uiComponentInfo)
		{
			return Create(uiComponentInfo, Guid.NewGuid().ToString());
		}

		private IUIControlInfo Create(IUIComponentInfo componentInfo, string controlId)
		{
			IUIControl uiControl = null;

			var uiComponentInfo = componentInfo as UIComponentInfo;

			if(uiComponentInfo == null)
			{
				return null;
			}

			try
			{
				// A single-instance component gets a control only while it has none; otherwise
				// uiControl stays null and null is returned.
				if (uiComponentInfo.Attribute.MultiInstance || uiComponentInfo.Count == 0)
				{
					uiControl = uiComponentInfo.Component.Create();
				}
			}
			catch (Exception e)
			{
				Log.Instance.Error(e);
			}

			UIControlInfo controlInfo = null;

			if (uiControl != null)
			{
				//Component
				var componentType = uiComponentInfo.Component.GetType();
				var parentConfig = mConfiguration.AddContainer(componentType.Name);

				//Control
				var config = parentConfig.AddContainer(controlId);

				//Set an index if it exists.
				var indexAdded = false;
				// The index and counter are only consumed when no index was already stored, so a
				// saved control keeps its position.
				config.GetOrAddItem(CONTROL_INDEX, mControlIndex, null, out indexAdded);

				if (indexAdded)
				{
					mControlIndex++;
				}

				controlInfo = new UIControlInfo(uiComponentInfo, uiControl, OwnerUIControlGroup, config);
				var added = mControlInfoTable.TryAdd(controlInfo.Control, controlInfo);

				if (added)
				{
					try
					{
						uiComponentInfo.Add(controlInfo);

						var initialize = UIControlInitialize;

						if(initialize != null)
						{
							initialize(controlInfo);
						}
						else
						{
							uiControl.Initialize(controlInfo);
						}
					}
					catch (Exception e)
					{
						// When initialization fails, the error is logged and the control leaves the
						// table and its component's count; it gets no Initialized event and null is
						// returned. A control new to the configuration (its index was just added)
						// leaves no configuration behind; a saved one keeps its own.
						Log.Instance.Error(e);
						uiComponentInfo.Remove(controlInfo);
						mControlInfoTable.TryRemove(controlInfo.Control, out controlInfo);
						controlInfo = null;

						if (indexAdded)
						{
							parentConfig.Remove(config);
							mControlIndex--;

							if (parentConfig.Items.Count == 0)
							{
								mConfiguration.Remove(parentConfig);
							}
						}
					}
				}

				if (!added)
				{
					//Remove the control info configuration.
					try 
					{
						// Disposes the control when it is already in the table under the same
						// instance.
						controlInfo.Dispose();
						controlInfo = null;
					}
					catch(Exception e)
					{
						Log.Instance.Error(e, "Unable to Remove ControlInfo Config instance. Type:{0}", controlId);
					}
				}
			}

			if (controlInfo != null)
			{
				//Publish an event indicating that we have successfully loaded a UI component.
				mUIComponents.Publish(OwnerUIControlGroup, UIComponentEvent.Initialized, new UIComponentEventData(uiComponentInfo, controlInfo));
			}
			
			return controlInfo;
		}
		


		public bool Destroy(IUIControlInfo uiControlInfo)
		{
			return Destroy(uiControlInfo, true);
		}

		private bool Destroy(IUIControlInfo uiControlInfo, bool removeConfiguration)
		{
			UIControlInfo controlInfo;
			var succeeded = true;

			// Returns true when the control was not in the table, and false only when cleanup
			// throws.
			if(mControlInfoTable.TryRemove(uiControlInfo.Control, out controlInfo))
			{
				var id = uiControlInfo.Configuration.Id;

				try 
				{
					//Remove the control info configuration.
					((UIComponentInfo)uiControlInfo.ComponentInfo).Remove(controlInfo);

					//Fire an event indicating that a control has been destroyed.
					mUIComponents.Publish(OwnerUIControlGroup, UIComponentEvent.Destroyed, new UIComponentEventData(uiControlInfo.ComponentInfo, uiControlInfo));
				
					if (removeConfiguration)
					{
						var controlConfig = (ItemContainer)uiControlInfo.Configuration;
						var container = controlConfig.Parent;

						//Clean ControlConfiguration
						container.Remove(controlConfig);

						//Clean ComponentConfiguration
						if (container.Items.Count == 0)
						{
							container.Parent.Remove(container);
						}

						//We need to redo the indices here.
						RedoIndices();
					}

					//Remove control information.
					controlInfo.Dispose();
				}
				catch (Exception e)
				{
					Log.Instance.Error(e, "Unable to Remove ControlInfo Configuration instance. Type:{0}", id);
					succeeded = false;
				}
			}

			return succeeded;
		}

		private void RedoIndices()
		{
			mControlIndex = 0;

			var list = GenerateSortedControlInfoList();

			foreach(var info in list)
			{
				info.Configuration.Set(CONTROL_INDEX, mControlIndex++);
			}
		}

		internal void Remove(UIComponentInfo uiComponentInfo)
		{
			// Destroys every control the component currently lists.
			foreach (var controlInfo in uiComponentInfo.Controls)
			{
				Destroy(controlInfo);
			}
		}
		
		#endregion
	}
}
