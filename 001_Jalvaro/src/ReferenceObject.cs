using System;
using System.Collections.Concurrent;

namespace Jalvaro
{
    /// <summary>
    /// Counts references per key. Each single call is thread-safe, but a check followed by an
    /// update can race when two threads hit the same key.
    /// </summary>
    public class ReferenceObject<T>
    {
        private ConcurrentDictionary<T, Int32> m_RefTable;

        public Int32 AddRef(T item)
        {
            Int32 reference = 1;

            if (!m_RefTable.ContainsKey(item))
            {
                m_RefTable.TryAdd(item, reference);
            }
            else
            {
                // ++ on the indexer is a read and a separate write, so two threads adding at once
                // can lose an increment.
                reference = ++m_RefTable[item];
            }

            return reference;
        }

        public Int64 Release(T item)
        {
            Int32 reference = 0;

            // Releasing an item that is not held returns 0 and changes nothing.
            if (m_RefTable.ContainsKey(item))
            {
                reference = --m_RefTable[item];
                if (reference == 0)
                {
                    /// Remove the last reference
                    m_RefTable.TryRemove(item, out reference);
                }
            }

            return reference;
        }

        public void Clear()
        {
            m_RefTable.Clear();
        }

        public ReferenceObject()
        {
            m_RefTable = new ConcurrentDictionary<T, Int32>();
        }
    }
}
