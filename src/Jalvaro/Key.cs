namespace Jalvaro
{
    /// <summary>
    /// Names the core library looks up in the configuration and among the components.
    /// </summary>
    public static class Key
    {
        // Configuration container that holds the AutoStart overrides, so they are saved with the
        // process configuration file.
        public const string Components = "Configuration";

        // Type name of the component that starts before all others.
        public const string Core = "Core";

        // Item of a log section that holds its level.
        public const string Quiet = "Level";
    }

    public static class Constants
    {
        // Id of a container's template entry, which clearing and removal leave in place.
        public const string Template = Item.TemplateId;
    }

    public static class Id
    {
        // Suffix of the configuration file ConfigMonitor gives an assembly, e.g. "App.dll.Config.xml".
        public const string Config = ".Config.xml";
    }
}
