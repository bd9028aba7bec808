namespace Jalvaro
{
    /// <summary>
    /// The root of the process status: each started component gets a container under its name.
    /// </summary>
    public static class Status
    {
        public static readonly ItemContainer Instance = new ItemContainer();
    }
}
