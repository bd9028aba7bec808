/*
 * Maintains a name-to-instance map of the objects registered in the shared InstanceNotify registry
 * under type T. The map is kept current by subscribing to T's Online and Offline events on
 * construction, and the subscription ends on Dispose. The indexers and the Items and Keys views
 * read the concurrent dictionary directly.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;

namespace Jalvaro
{
	public class ServiceGroup<T> : IDisposable
	{
		#region PublicProperties

		public IEnumerable<T> Items
		{ get { return instances.Values; } }

		/// <summary>
		/// Returns default(T) when no instance has that name.
		/// </summary>
		public T this[String name]
		{ get { T val; instances.TryGetValue(name, out val); return val; } }

		/// <summary>
		/// Reverse lookup by reference identity, scanning every entry. It returns the empty string
		/// when the item is absent, which is also the name used for unnamed instances.
		/// </summary>
		public String this[T item]
		{
			get
			{
				String name = String.Empty;
				foreach (KeyValuePair<String, T> svc in instances)
				{
					if ((object)item == (object)svc.Value)
					{
						name = svc.Key;
						break;
					}
				}
				return name;
			}
		}

		public IEnumerable<String> Keys
		{ get { return instances.Keys; } }

		#endregion // PublicProperties

		#region PrivateFields

		private ConcurrentDictionary<String, T> instances;

		#endregion // PrivateFields

		#region PublicMethods

		public ServiceGroup()
		{
			// Names match case-sensitively, as the registration keys in InstanceNotify do.
			instances = new ConcurrentDictionary<String, T>(StringComparer.Ordinal);
			InstanceNotify.Instance.Events.Subscribe(this, typeof(T), OnServiceChange);
		}

		public void Dispose()
		{
			InstanceNotify.Instance.Events.Unsubscribe(this, typeof(T), OnServiceChange);
		}

		#endregion // PublicMethods

		#region PrivateMethods

		bool OnServiceChange(Object publisher, Type type, InstanceNotifyEvent notifyEvent, IInstanceInfo info)
		{
			T impl = info.Instance;
			// An instance registered without a name is kept under the empty name.
			String name = info.Name ?? String.Empty;
			switch (notifyEvent)
			{
				case InstanceNotifyEvent.Online:
					// TryAdd keeps the first instance under a name, so a second Online with the
					// same name is ignored.
					instances.TryAdd(name, impl);
					break;
				case InstanceNotifyEvent.Offline:
					// Removes by name only, whatever instance is stored under it.
					instances.TryRemove(name, out impl);
					break;
			}
			return true;
		}

		#endregion // PrivateMethods
	}
}
