namespace Jalvaro
{
    /// <summary>
    /// Components may implement the IComponentSetup interface to handle installing / uninstalling.
    /// For example, this interface can be used to register Windows Services.
    /// </summary>
    public interface IComponentSetup
    {
        void Install();
        void Uninstall();
    }
}
