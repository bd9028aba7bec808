/*
 * Display name and description pair, set once by the constructor and stored as given, nulls
 * included.
 */
namespace Jalvaro.UI {
    public class UIComponentDescriptor {
        public string DisplayName { get; private set; }
        public string Description { get; private set; }

        public UIComponentDescriptor(string displayName,
            string description) {
            DisplayName = displayName;
            Description = description;
        }
    }
}
