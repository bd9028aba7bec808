/*
 * Contract for a component: it exposes a descriptor, flags, icon and settings, takes its info in
 * Initialize, makes controls with Create, and gets each control through Disposing.
 */
using System;

namespace Jalvaro.UI {
    public interface IUIComponent : IDisposable {
        UIComponentDescriptor Descriptor { get; }
        object Data { get; }
        UIComponentFlags Flags { get; }
        IntPtr Icon { get; }
        object SettingsContent { get; }

        void Initialize(IUIComponentInfo uiComponentInfo);
        IUIControl Create();
        void Disposing(IUIControl uiControl);
    }
}
