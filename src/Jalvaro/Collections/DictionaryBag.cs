/*
 * Tracks a set of keys, each with its own PropertyBag of named values, and raises Added or Removed
 * as a key enters or leaves. Add and Remove go through a ConcurrentDictionary, so callers racing
 * on one key share one bag and get one event of each kind; the property methods touch only keys
 * already present.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Jalvaro.Collections
{
    public delegate void DictionaryBagEvent<T>(T item, PropertyBag bag);

    public class DictionaryBag<T>
    {
        private ConcurrentDictionary<T, PropertyBag> m_Items = new ConcurrentDictionary<T, PropertyBag>();

        public event DictionaryBagEvent<T> Added;
        public event DictionaryBagEvent<T> Removed;

        public int Count { get { return m_Items.Count; } }
        public KeyValuePair<T, PropertyBag>[] Items { get { return m_Items.ToArray(); } }

        public PropertyBag Add(T item)
        {
            PropertyBag bag = new PropertyBag();
            // GetOrAdd hands back the passed bag only when this call stored it, so the reference
            // comparison tells a fresh insert from an existing key: two threads adding "a" get the
            // same bag, but only the winner raises Added.
            PropertyBag currentBag = m_Items.GetOrAdd(item, bag);

            if (bag == currentBag)
            {
                Publish(Added, item, currentBag);
            }

            return currentBag;
        }

        public PropertyBag Remove(T item)
        {
            PropertyBag bag = null;

            // A missing key returns null and raises nothing.
            if (m_Items.TryRemove(item, out bag))
            {
                Publish(Removed, item, bag);
            }

            return bag;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void Publish(DictionaryBagEvent<T> callback, T item, PropertyBag propertyBag)
        {
            if (callback != null)
            {
                // Each handler runs on its own, so an exception from one is swallowed, the rest
                // still run, and nothing reaches the caller of Add or Remove.
                foreach (DictionaryBagEvent<T> itemEvent in callback.GetInvocationList())
                {
                    try
                    {
                        itemEvent(item, propertyBag);
                    }
                    catch
                    {
                    }
                }
            }
        }

        public void Clear()
        {
            // Works on a snapshot and removes key by key, so Removed fires for each key; keys
            // added meanwhile are kept.
            KeyValuePair<T, PropertyBag>[] items = m_Items.ToArray();

            foreach (KeyValuePair<T, PropertyBag> pair in items)
            {
                Remove(pair.Key);
            }
        }

        public void SetProperty(T item, string name, object property)
        {
            PropertyBag bag;

            // An unknown key is ignored, and no bag is created for it.
            if (m_Items.TryGetValue(item, out bag))
            {
                bag[name] = property;
            }
        }

        public object GetProperty(T item, string name)
        {
            object propertyValue = null;
            PropertyBag bag;

            // Null comes back for an unknown key and also for a missing or null-valued property.
            if (m_Items.TryGetValue(item, out bag))
            {
                propertyValue = bag[name];
            }

            return propertyValue;
        }

        public object RemoveProperty(T item, string name)
        {
            object propertyValue = null;
            PropertyBag bag;

            if (m_Items.TryGetValue(item, out bag))
            {
                propertyValue = bag.Remove(name);
            }
            return propertyValue;
        }
    }
}
