/*
 * Base IUIComponent for control type T. Initialize keeps the info in ComponentInfo, which stays
 * null until that call. By default it reports no flags, icon or settings content. Create builds a
 * fresh T through Activator.
 */
using System;

namespace Jalvaro.UI {
    public abstract class UIComponentBase<T> : IUIComponent where T : IUIControl {
        protected IUIComponentInfo ComponentInfo { get; private set; }
        public abstract UIComponentDescriptor Descriptor { get; }
        public virtual UIComponentFlags Flags => UIComponentFlags.None;
        public virtual object Data { get; protected set; }
        public virtual IntPtr Icon => IntPtr.Zero;
        public virtual object SettingsContent => null;

        public virtual void Initialize(IUIComponentInfo uiComponentInfo) {
            ComponentInfo = uiComponentInfo;
        }

        /// <summary>
        /// Activator.CreateInstance needs T to have a public parameterless constructor, or it
        /// throws. Every call returns a new instance.
        /// </summary>
        public virtual IUIControl Create() =>
            (IUIControl)Activator.CreateInstance(typeof(T));
        public virtual void Disposing(IUIControl uiControl) { }
        public virtual void Dispose() { }
    }
}
