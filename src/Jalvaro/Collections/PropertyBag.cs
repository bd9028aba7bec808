/*
 * A concurrent string-keyed bag whose indexer and Remove never throw on a missing name: reads and
 * removals of an absent name return null.
 */
using System.Collections.Concurrent;

namespace Jalvaro.Collections
{
    public class PropertyBag : ConcurrentDictionary<string, object>
    {
        public object this[string name]
        {
            set
            {
                // The update delegate ignores the old value, so the last writer wins.
                this.AddOrUpdate(name, value, (key, oldValue) => value);
            }

            get
            {
                object propertyValue = null;
                TryGetValue(name, out propertyValue);
                return propertyValue;
            }
        }

        public object Remove(string name)
        {
            object propertyValue = null;
            TryRemove(name, out propertyValue);
            return propertyValue;
        }
    }
}
