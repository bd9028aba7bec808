/*
 * Loads UI components through a component cache, gives each one a configuration subcontainer and
 * tracks control groups keyed by configuration id. It also fans lifecycle events out to
 * subscribers. A configuration container must exist before any component is initialized, which the
 * parameterless Initialize called from Load guarantees. The cache's Reload events cause components
 * to be created again. Subscribing to Events first replays Initialize for every cached component
 * and Load for every grouped control, so a late subscriber sees the current state. Start and Stop
 * drive all control groups, and UnLoad stops them before unloading the cache.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace Jalvaro.UI {
    public class UIComponents : IComponentFactory<UIComponentAttribute, UIComponentInfo, IUIComponent>, IUIComponents {
        private static readonly Type enumType = typeof(UIComponentEvent);
        
        private ItemContainer itemContainer;
        private readonly ComponentCache<UIComponentAttribute, UIComponentInfo, IUIComponent> uiComponentCache;
        private readonly ConcurrentDictionary<string, UIControlGroup> uiControlGroups;
        private CultureInfo currentCulture;
        
        public UIComponents() {
            this.uiControlGroups = new ConcurrentDictionary<string, UIControlGroup>();
            
            // At this point no handler can be subscribed, so the change event published by the
            // setter reaches no listeners.
            CurrentCulture = CultureInfo.CurrentCulture;
            uiComponentCache = new ComponentCache<UIComponentAttribute, UIComponentInfo, IUIComponent>(this);
        }

        public void Initialize(ItemContainer itemContainer = null) {
            // Only the first call has an effect. Later calls keep the existing container, even
            // when a different one is passed, and do not subscribe to cache events a second time.
            if (this.itemContainer == null) {
                if (itemContainer != null) {
                    this.itemContainer = itemContainer;
                } else {
                    this.itemContainer = Configuration.Instance.GetContainer(@"System").AddContainer(@"UI", Permissions.All);
                }
                this.uiComponentCache.Events += UiComponentsOnEvents;
            }            
        }

        public void Initialize(UIComponentInfo componentInfo) {
            componentInfo.Components = this;
            // Each component gets a child container named after its type name. This needs the
            // container set up by the earlier Initialize call.
            componentInfo.Configuration = this.itemContainer.AddContainer(componentInfo.Type.Name);
            componentInfo.Component.Initialize(componentInfo);
            // Published only after the component's own Initialize has returned, so it is not
            // published if that call throws.
            this.Publish(this, UIComponentEvent.Initialize, new UIComponentEventData(componentInfo));
        }

        public void Destroy(UIComponentInfo componentInfo) {
            // Published before any teardown, so listeners still see the component and its controls
            // intact.
            this.Publish(this, UIComponentEvent.Destroy, new UIComponentEventData(componentInfo));
            foreach (var controlGroup in this.uiControlGroups.Values) {
                controlGroup.Remove(componentInfo);
            }            
            {
                // The display name is read before DisposeCore so that the error message can still
                // name the component.
                var displayName = componentInfo.Component.Descriptor.DisplayName;
                // Disposal failures are logged and not rethrown, so the caller's destroy sequence
                // continues.
                try {
                    componentInfo.DisposeCore();
                }
                catch (Exception e) {
                    Log.Instance.Error(e, @"Failed to destroy UIComponentInfo: {0} (Please Check!)", displayName);
                }
            }            
        }

        private void UiComponentsOnEvents(object publisher, ComponentCacheEvent e, UIComponentInfo componentInfo) {
            switch (e) {
                case ComponentCacheEvent.Reload: {
                    // On a reload the component is created again from its type, and the other
                    // cache events are ignored.
                    this.uiComponentCache.Create(componentInfo.Type);
                    break;
                }
                default: {
                    break;
                }
            }
        }        

        private event UIComponentEventDelegate eventHandler;

        public event UIComponentEventDelegate Events {
            add {
                // The replay calls the new handler directly rather than through Publish, so it is
                // not logged. If the handler throws, the exception reaches the subscriber and the
                // handler is not added.
                foreach (var componentInfo in this.uiComponentCache.Items) {
                    value.Invoke(this, UIComponentEvent.Initialize, new UIComponentEventData(componentInfo));
                }
                foreach (var controlGroup in this.uiControlGroups.Values) {
                    foreach (var controlInfo in controlGroup.Controls) {
                        value.Invoke(controlGroup.OwnerUIControlGroup, UIComponentEvent.Load, new UIComponentEventData(controlInfo.ComponentInfo, controlInfo));
                    }
                }
                // Added only after the replay, so the new handler does not receive replayed events
                // twice.
                this.eventHandler += value;
            }
            remove => this.eventHandler -= value;
        }

        public CultureInfo CurrentCulture {
            get { return this.currentCulture; }
            private set {
                // Publishes only when the assigned culture differs, so setting the same instance
                // again raises nothing.
                if (value != this.currentCulture) {
                    this.currentCulture = value;
                    this.Publish(this, UIComponentEvent.CurrentCultureChanged, this.currentCulture);
                }
            }
        }

        public IEnumerable<IUIComponentInfo> Components {
            get { return this.uiComponentCache.Items; }
        }
        
        public IUIComponentInfo this[IUIComponent uiComponent] {
            get {
                // Linear scan comparing component references. Returns null when no cached info
                // holds that component.
                foreach (var uiComponentInfo in this.uiComponentCache.Items) {
                    if (uiComponent == uiComponentInfo.Component) {
                        return uiComponentInfo;
                    }
                }
                return null;
            }
        }

        public double GetContentLength(ContentSize contentSize) {
            return TileControl.GetContentLength(contentSize, null, true);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected void LogPublish(object publisher, Enum eventEnum, object data) {
            try {
                string name = null;
                if (eventEnum is UIComponentEvent) {
                    switch ((UIComponentEvent) eventEnum) {
                        case UIComponentEvent.CurrentCultureChanged: {
                            name = ((CultureInfo) data).Name;
                            break;
                        }
                        case UIComponentEvent.Initialize:
                        case UIComponentEvent.Destroy: {
                            name = ((UIComponentEventData) data).ComponentInfo.Component.Descriptor.DisplayName;
                            break;
                        }
                        case UIComponentEvent.Load:
                        case UIComponentEvent.Execute: {
                            var uiComponentEventData = (UIComponentEventData) data;
                            name = uiComponentEventData.ComponentInfo.Component.Descriptor.DisplayName;
                            var controlName = uiComponentEventData.ControlInfo.Control.DisplayName;
                            if (!String.IsNullOrEmpty(controlName)) {
                                name += String.Format(@" ({0})", controlName);
                            }
                            break;
                        }
                    }
                } else if (eventEnum is UIControlGroupEvent) {
                    switch ((UIControlGroupEvent) eventEnum) {
                        case UIControlGroupEvent.Edit: {
                            name = ((UILayout) data).ControlGroup.Id;
                            break;
                        }
                        case UIControlGroupEvent.Start:
                        case UIControlGroupEvent.Stop: {
                            name = ((IUIControlGroup) publisher).Id;
                            break;
                        }
                    }                  
                }                
                // Event kinds without a case above are logged with an empty name.
                Log.Instance.Debug(@"[{0}] {1}", eventEnum.ToString(), name);                                
            }
            catch {
                // Ignored
            }
        }

        public void Publish(object publisher, Enum eventEnum, object data) {
            // Copying the delegate to a local gives a stable snapshot if a handler is removed on
            // another thread during the call.
            var uiComponentEventDelegate = this.eventHandler;
            if (uiComponentEventDelegate != null) {
                // Logging happens only when someone is subscribed.
                this.LogPublish(publisher, eventEnum, data);                
                // Each listener is invoked on its own, so one that throws is logged and the
                // remaining listeners still run.
                foreach (var @delegate in uiComponentEventDelegate.GetInvocationList()) {
                    var listener = (UIComponentEventDelegate) @delegate;                
                    try {
                        listener(publisher, eventEnum, data);
                    }
                    catch (Exception e) {
                        Log.Instance.Error(e, @"Publish (Publisher: {0}, EventEnum: {1}, Data: {2})", publisher, eventEnum, data);
                    }
                }
            }
        }

        public void Load(string path, bool watchFolder = true) {
            // Ensures the default configuration container exists, and does nothing if one was
            // already set up.
            this.Initialize();
            this.uiComponentCache.Load(path, watchFolder);
            foreach (var uiComponentInfo in this.uiComponentCache.Items) {
                try {        
                    // Each component is created separately, so one failing type is logged and the
                    // rest still load.
                    this.uiComponentCache.Create(uiComponentInfo.Type);    
                }
                catch (Exception e) {
                    Log.Instance.Error(e);
                }      
            }
        }

        public void Start() {
            foreach (var controlGroup in this.uiControlGroups.Values) {
                // No per-group error handling, so an exception here stops the remaining groups
                // from starting.
                controlGroup.Start();
            }
        }

        public void Stop() {
            foreach (var controlGroup in this.uiControlGroups.Values) {
                try {
                    // Failures are logged for each group so that every group gets a stop attempt.
                    controlGroup.Stop();
                }
                catch (Exception e) {
                    Log.Instance.Error(e);
                }
            }
        }

        public void UnLoad() {
            // Groups are stopped before the cache unloads the components they use.
            this.Stop();
            this.uiComponentCache.UnLoad();
        }

        public bool TryGetValue(string typeName, out IUIComponentInfo uiComponentInfo) {
            // The cache yields the concrete UIComponentInfo, and the local is needed because an
            // out parameter cannot be passed as the interface type directly.
            var result = this.uiComponentCache.TryGetValue(typeName, out var uiComponentInfo_);
            uiComponentInfo = uiComponentInfo_;
            return result;
        }

        public IUIControlGroup Create(IUIControlGroup owner, ItemContainer config) {
            // Groups are unique per configuration id. An existing group is returned as is, and the
            // owner passed in is ignored.
            if (!this.uiControlGroups.TryGetValue(config.Id, out var controlGroup)) {
                controlGroup = new UIControlGroup(this, owner, config);
                // If another thread added a group with the same id meanwhile, GetOrAdd returns
                // that one and the group built here is dropped.
                controlGroup = this.uiControlGroups.GetOrAdd(config.Id, controlGroup);
            }
            return controlGroup;
        }
    }
}
