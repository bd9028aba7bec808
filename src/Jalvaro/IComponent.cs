namespace Jalvaro
{
    /// <summary>
    /// Components must implement this interface if they would like management events.
    /// I.e. Initialize, Start, and Stop.
    /// </summary>
    public interface IComponent
    {
        void Initialize();
        void Start();
        void Stop();
    }

    /// <summary>
    /// Add returns the instance made for a configuration container. Remove takes that instance
    /// together with its config id.
    /// </summary>
    public interface IMultiInstanceComponent : IComponent
    {
        IComponent Add(IItemContainer config);

        void Remove(string configId, IComponent component, bool shutdown);
    }
}
