/*
 * Holds the runtime details of one UI component: its owning UIComponents, its configuration
 * container and a thread-safe map from each of its controls to that control's info. Adding and
 * removing control infos are internal steps, and lookups by control return null when nothing
 * matches. DisposeCore disposes the component and then releases the map and both references.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Jalvaro.UI {
    public class UIComponentInfo : ComponentInfoBase<UIComponentAttribute, IUIComponent>, IUIComponentInfo {
        /// <summary>
        /// Keyed by the control itself, so each control can have at most one info entry.
        /// </summary>
        private readonly ConcurrentDictionary<IUIControl, UIControlInfo> uiControlInfos;
        private IUIComponents uiComponents;
        private IItemContainer configuration;

        public UIComponentInfo() {
            this.uiControlInfos = new ConcurrentDictionary<IUIControl, UIControlInfo>();            
        }

        public IUIComponents Components {
            get { return uiComponents; }
            internal set { uiComponents = value; }
        }
        
        public IEnumerable<IUIControlInfo> Controls {
            get { return this.uiControlInfos.Values; }
        }
        
        public IUIControlInfo this[IUIControl uiControl] {
            get {
                // The return value is ignored, and a missing control yields the default, which is
                // null.
                this.uiControlInfos.TryGetValue(uiControl, out var uiControlInfo);
                return uiControlInfo;
            }
        }
        
        public IItemContainer Configuration {
            get { return configuration; }
            internal set { configuration = value; }
        }
        
        internal int Count {
            get { return this.uiControlInfos.Count; }
        }
        
        internal bool Add(UIControlInfo uiControlInfo) {
            // Returns false, leaving the existing entry in place, when an info for the same
            // control is already present.
            return this.uiControlInfos.TryAdd(uiControlInfo.Control, uiControlInfo);
        }
        
        /// <summary>
        /// Removes by the info's Control key, so any entry for that control is removed, even if it
        /// is a different info object.
        /// </summary>
        internal bool Remove(UIControlInfo uiControlInfo) {
            return this.uiControlInfos.TryRemove(uiControlInfo.Control, out uiControlInfo);
        }
        
        internal void DisposeCore() {
            // The null-conditional call skips disposal when no component instance exists. The map
            // and references are cleared afterwards.
            this.Component?.Dispose();
            this.uiControlInfos.Clear();
            this.Components = null;
            Configuration = null;
        }
    }
}
