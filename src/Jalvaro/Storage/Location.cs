/*
 * Registers a named address under the Jalvaro store's Locations container, keeping any value
 * already stored there, with the store marked read-only while the container and item are set up.
 */
namespace Jalvaro.Storage {
  public class Location {
    private Item location;

    public Item LocationItem { get { return location; } }

    public string Value { get { return location.Value; } }

    public static void Initialize() {
    }

    public Location(string name, string address) {
      ConfigMonitor.SetReadOnly("Jalvaro", true);
      ItemContainer container = Configuration.Instance.GetContainer("Jalvaro");
      container = container.AddContainer("Locations");
      this.location = container.GetItem(name);
      if(this.location == null) {
        this.location  = container.Set(name, address);
      }
      ConfigMonitor.SetReadOnly("Jalvaro", false);
    }
  }
}
