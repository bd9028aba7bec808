using System.Collections.Concurrent;

namespace Jalvaro.Collections
{
    public class PropertyBag : ConcurrentDictionary<string, object>
    {
        /// <summary>
        /// Setting adds or overwrites. Reading a missing name gives null instead of throwing, as
        /// Remove does.
        /// </summary>
        public object this[string name]
        {
            set
            {
                this.AddOrUpdate(name, value, (key, oldValue) => value);
            }

            get
            {
                object obj = null;
                TryGetValue(name, out obj);
                return obj;
            }
        }

        public object Remove(string name)
        {
            object obj = null;
            TryRemove(name, out obj);
            return obj;
        }
    }
}
