namespace Jalvaro.Security
{
    /// <summary>
    /// Verifies users through the provider registered under a name.
    /// </summary>
    public interface IAuthenticationManager
    {
        bool Verify(string userName, string password, string providerId);
    }

    /// <summary>
    /// Verifies users; registered with InstanceNotify under its provider name.
    /// </summary>
    public interface IAuthenticationProvider
    {
        bool Verify(string userName, string password);
    }
}
