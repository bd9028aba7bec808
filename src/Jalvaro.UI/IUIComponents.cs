/*
 * Registry of component infos with the current culture and an indexer from component to info.
 * Publish takes a publisher, an enum value and data, the same arguments the Events delegate
 * carries. GetContentLength turns a ContentSize into a double length.
 */
using System.Collections.Generic;
using System.Globalization;

namespace Jalvaro.UI {
    public delegate void UIComponentEventDelegate(object publisher,
        System.Enum eventEnum, object data);

    public interface IUIComponents {
        event UIComponentEventDelegate Events;
        CultureInfo CurrentCulture { get; }
        IEnumerable<IUIComponentInfo> Components { get; }
        IUIComponentInfo this[IUIComponent uiComponent] { get; }

        double GetContentLength(ContentSize contentSize);
        void Publish(object publisher, System.Enum eventEnum, object data);
    }
}
