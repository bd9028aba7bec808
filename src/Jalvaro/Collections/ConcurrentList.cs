/*
 * A List<T> whose add, insert, remove, contains, clear and copy members take one private lock and
 * follow set-like rules: Add skips an item already present, Insert moves an item to the front
 * instead of duplicating it, and CopyList returns a snapshot that callers can walk without holding
 * the lock.
 */
using System;
using System.Collections.Generic;

namespace Jalvaro.Collections
{
	public class ConcurrentList<T> : List<T>
    {
        private object m_Lock = new object();

        public new void AddRange(IEnumerable<T> collection)
        {
            lock (m_Lock)
            {
                base.AddRange(collection);
            }
        }

        /// <summary>
        /// Any existing equal item is removed before the insert at index 0, so the item ends up
        /// first and appears only once; the result is always true.
        /// </summary>
        public bool Insert(T item)
        {
            lock (m_Lock)
            {
                if (Contains(item))
                {
                    base.Remove(item);
                }

                base.Insert(0, item);
            }

            return true;
        }

        public bool Add(T item)
        {
            bool added = false;

            lock (m_Lock)
            {
                if (!Contains(item))
                {
                    base.Add(item);
                    added = true;
                }
            }

            return added;
        }

        /// <summary>
        /// Contains takes m_Lock again on the same thread, which Monitor allows, so the nested lock
        /// does not deadlock.
        /// </summary>
        public bool Remove(T item)
        {
            lock (m_Lock)
            {
                if (!Contains(item))
                {
                    return false;
                }

                return base.Remove(item);
            }
        }

        public new bool Contains(T item)
        {
            lock (m_Lock)
            {
                return base.Contains(item);
            }
        }

        public new void Clear()
        {
            lock (m_Lock)
            {
                base.Clear();
            }
        }

        public void Dispose()
        {
            Clear();
        }

        public List<T> CopyList()
        {
            List<T> copy;

            lock (m_Lock)
            {
                copy = new List<T>(this);
            }

            return copy;
        }
    }
}
