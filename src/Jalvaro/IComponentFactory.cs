namespace Jalvaro
{
    /// <summary>
    /// What a component cache reports to its subscribers.
    /// </summary>
    public enum ComponentCacheEvent
    {
        Loaded,
        Unloaded,
        Created,
        Disposing,
        Added,
        Removed,
        Reload
    }

    public delegate void ComponentCacheDelegate<TComponentInfo>(object sender, ComponentCacheEvent cacheEvent, TComponentInfo componentInfo);

    /// <summary>
    /// The owner of a component cache: it prepares each component the cache creates and releases
    /// each one the cache destroys.
    /// </summary>
    public interface IComponentFactory<TComponentAttribute, TComponentInfo, TComponent>
    {
        void Initialize(TComponentInfo componentInfo);
        void Destroy(TComponentInfo componentInfo);
    }
}
