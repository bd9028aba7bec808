using System;

using Jalvaro.Storage;

namespace Jalvaro.Security {
  public class Credentials {
    private Item username;
    private Item password;

    public const string DefaultUsername = "produser";

    public Item UsernameItem { get { return username; } }

    public const string DefaultPassword = "";

    public Item PasswordItem { get { return password; } }

    public static void Initialize() {
    }

    public Credentials(string containerName, string username, string password) {
      // Configuration changes for this setup are bracketed between the two SetReadOnly calls on
      // the "Jalvaro" store.
      ConfigMonitor.SetReadOnly("Jalvaro", true);
      ItemContainer container = Configuration.Instance.GetContainer("Jalvaro");
      container = container.AddContainer("Security");
      // The per-credential container is created with Modify and Add permissions so its items can
      // be edited and extended later.
      container = container.AddContainer(containerName, Attributes.None, Permissions.Modify | Permissions.Add);
      const string UsernameKey = "Username";
      const string PasswordKey = "Password";

      // A value already in the store always wins; the constructor arguments only seed the item the
      // first time, so changing a default here does not alter stored credentials.
      this.username = container.GetItem(UsernameKey);
      if(this.username == null) {
        this.username = container.Set(UsernameKey, username);
      }

      this.password = container.GetItem(PasswordKey);
      if(this.password == null) {
        // The password is written with the Encrypt attribute, so it is stored encrypted while
        // Password still returns the plain value.
        this.password = container.Set(PasswordKey, password, Attributes.Encrypt);
      }
      ConfigMonitor.SetReadOnly("Jalvaro", false);
    }

    public string Username { get { return username.Value; } }
    public string Password { get { return password.Value; } }

    /// <summary>
    /// With an empty stored user name the connection string is returned unchanged.
    /// </summary>
    public string ReplaceDB(string connectionString) {
      // We can only replace if we have a DB connector valid
      if(!String.IsNullOrEmpty(username.Value)) {
        // The check is case-insensitive, so "USER ID" or "user id" in the string also counts as
        // present and no credentials are appended.
        if(-1 == connectionString.IndexOf("user id", StringComparison.OrdinalIgnoreCase)) {
          // Add a final ; if there isn't one already there
          if(!connectionString.EndsWith(";")) {
            // Ensures the appended pair starts a new key, e.g. "Data Source=x" becomes "Data
            // Source=x;User Id=u;Password=p;".
            connectionString += ";";
          }

          // There is no user name in here, so we add it on the end.
          connectionString += String.Format("User Id={0};Password={1};", username.Value, password.Value);
        }
      }
      return connectionString;
    }
  }
}
