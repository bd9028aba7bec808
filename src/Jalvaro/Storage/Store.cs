namespace Jalvaro.Storage
{
    /// <summary>
    /// Base class for storing runtime configuration data.
    /// </summary>
    public abstract class Store
    {
        /// <summary>
        /// The location is fixed by the constructor and cannot be changed by derived classes.
        /// </summary>
        private Item location;

        /// <summary>
        /// Location of the store.
        /// </summary>
        protected Item Location
        {
            get
            {
                return location;
            }
            private set
            {
                location = value;
            }
        }

        /// <summary>
        /// Creates a store for the given location.
        /// </summary>
        /// <param name="location">Location of the store.</param>
        protected Store(Item location)
        {
            // A null location is accepted here; derived stores decide whether they need one.
            Location = location;
        }

        /// <summary>
        /// Reads the store.
        /// </summary>
        public abstract void Read();

        /// <summary>
        /// Writes the store.
        /// </summary>
        public abstract void Write();
    }
}

namespace Jalvaro
{
    /// <summary>
    /// Store that reads into and writes from an item container.
    /// </summary>
    public abstract class ItemStore : Jalvaro.Storage.Store
    {
        /// <summary>
        /// Items read by Read are placed in this container, and Write takes its data from it.
        /// </summary>
        private ItemContainer container;

        /// <summary>
        /// Container holding the stored items.
        /// </summary>
        public ItemContainer Container
        {
            get
            {
                return container;
            }
            private set
            {
                container = value;
            }
        }

        /// <summary>
        /// Creates an item store for the given location and container.
        /// </summary>
        /// <param name="location">Location of the store.</param>
        /// <param name="container">Container holding the stored items.</param>
        protected ItemStore(Item location, ItemContainer container) : base(location)
        {
            // The container is set once at construction, so every Read and Write uses the same
            // container.
            Container = container;
        }
    }
}
