namespace Jalvaro.UI {
    /// <summary>
    /// An application that AppDomainApplication runs in its own AppDomain; it is told the domain's
    /// name once created.
    /// </summary>
    public interface IAppDomainApplication {
        void OnAppDomainInitailized(string name);
    }
}
