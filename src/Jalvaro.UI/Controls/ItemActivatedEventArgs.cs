/*
 * Carries the object an item-activation routed event refers to, set once when the event arguments
 * are created and read through Item.
 */
using System.Windows;

namespace Jalvaro.UI.Controls {
    public sealed class ItemActivatedEventArgs : RoutedEventArgs {
        private readonly object item;
        
        internal ItemActivatedEventArgs(RoutedEvent routedEvent, object item) : base(routedEvent) {
            this.item = item;
        }
        
        public object Item {
            get { return this.item; }
        }
    }
}
