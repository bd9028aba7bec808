using System;
using System.Collections.Concurrent;

namespace Jalvaro
{
    /// <summary>
    /// Counts references per key. AddRef and Release take one lock, so a check and the update
    /// that follows it stay together when two threads hit the same key.
    /// </summary>
    public class ReferenceObject<T>
    {
        private ConcurrentDictionary<T, Int32> m_RefTable;

        public Int32 AddRef(T item)
        {
            Int32 reference = 1;

            lock (m_RefTable)
            {
                if (!m_RefTable.ContainsKey(item))
                {
                    m_RefTable.TryAdd(item, reference);
                }
                else
                {
                    reference = ++m_RefTable[item];
                }
            }

            return reference;
        }

        public Int64 Release(T item)
        {
            Int32 reference = 0;

            // Releasing an item that is not held returns 0 and changes nothing.
            lock (m_RefTable)
            {
                if (m_RefTable.ContainsKey(item))
                {
                    reference = --m_RefTable[item];
                    if (reference == 0)
                    {
                        /// Remove the last reference
                        m_RefTable.TryRemove(item, out reference);
                    }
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
