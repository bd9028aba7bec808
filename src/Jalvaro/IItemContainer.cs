/*
 * Declares contracts for a tree of values: each item has a parent, an id and a value, while a
 * container also offers keyed get, set and remove, nests child containers, and publishes changes
 * through one event.
 */
using System.Collections.Generic;

namespace Jalvaro
{
    public enum ItemEvent
    {
        Add,
        Change,
        Remove,
        Changed,

        /// <summary>
        /// These aliases share the base values, so Added equals Add and Set, Updated and Write all
        /// equal Changed. A switch cannot list an alias beside its base member.
        /// </summary>
        Added = Add,
        Removed = Remove,
        Set = Changed,
        Updated = Changed,
        Write = Changed
    }

    public delegate void ItemEventDelegate (object context, string containerId, ItemEvent itemEvent, IItem item);

    public interface IItem
    {
        IItemContainer Parent { get; }

        string Id { get; }

        object Value { get; }
    }

    /// <summary>
    /// A container is itself an item, so containers nest, and Parent leads back up the tree.
    /// </summary>
    public interface IItemContainer : IItem
    {
        event ItemEventDelegate Events;

        ICollection<IItem> Items { get; }

        IItem Set(string Id, object value);
        object Get(string id, object defaultValue = null);
        IItem GetOrAdd(string id, object value);
        IItem GetItem(string id);

        IItem RemoveId(string id);
        bool HasId(string id);

        IItemContainer CreateContainer();
        IItemContainer AddContainer(string id);
    }
}
