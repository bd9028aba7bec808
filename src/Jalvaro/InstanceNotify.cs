/*
 * Keeps a process-wide registry of object instances keyed by a type and a name, and announces them
 * through an InstanceNotifyEvents hub. Add publishes Online for a new key and Remove publishes
 * Offline. When the hub reports a global, topic or context subscription, the current matching
 * instances are replayed to that listener as Online. Each registration has its own lock object,
 * taken around every publish or replay for that instance, so Online and Offline deliveries for one
 * instance are serialized. Lookups read the concurrent dictionary directly and take no lock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace Jalvaro
{
	
	/// <summary>
	/// Event hub keyed by the registered type, carrying an InstanceNotifyEvent and the instance's
	/// name and value.
	/// </summary>
	public class InstanceNotifyEvents : Events<Type, InstanceNotifyEvent, IInstanceInfo>
	{}

	public class InstanceNotify : IInstanceNotify
	{
		#region PrivateClasses

		/// <summary>
		/// Immutable record of one registration; SyncObj is the per-instance lock shared by Remove,
		/// OnInstanceAdded and the replay methods.
		/// </summary>
		private class InstanceInfo : IInstanceInfo
		{
			internal readonly Object SyncObj = new Object();

			public String Name
			{ get; private set; }

			public dynamic Instance
			{ get; private set; }

			public InstanceInfo(String name, object instance)
			{
				Name = name;
				Instance = instance;
			}
		}

		#endregion PrivateClasses

		#region PrivateFields

		/// <summary>
		/// Tuple equality compares both the type and the name, so the same name under two types
		/// gives two entries. Name comparison is case-sensitive, and a null name is a valid key.
		/// </summary>
		private ConcurrentDictionary<Tuple<Type, String>, InstanceInfo> instances = new ConcurrentDictionary<Tuple<Type, string>, InstanceInfo>();
		/// <summary>
		/// Shared registry used by ServiceGroup; the public constructor still allows separate
		/// registries.
		/// </summary>
		public static readonly IInstanceNotify Instance = new InstanceNotify();

		#endregion // PrivateFields

		#region PublicProperties

		public InstanceNotifyEvents Events
		{ get; private set; }

		#endregion // PublicProperties

		#region PublicMethods

		public InstanceNotify()
		{
			// The hooks are attached before any instance can be added, so no subscription can miss
			// the replay of instances that exist at that moment.
			Events = new InstanceNotifyEvents();
			Events.GlobalSubscribes += Events_GlobalListener;
			Events.TopicSubscribes += Events_TopicListener;
			Events.ContextSubscribes += Events_ContextListener;
		}

		public void Add<T>(dynamic instance, String name)
		{
			if (null == instance)
			{
				throw new ArgumentNullException(c.SDq5252());
			}
			Tuple<Type, String> key = new Tuple<Type, String>(typeof(T), name);
			// GetOrAdd decides duplicates: if the key is already present, ret is the existing
			// entry, the new instance is dropped and no event is raised. Example: Add<IFoo>(a,
			// "x") then Add<IFoo>(b, "x") leaves Get<IFoo>("x") returning a. A null instance
			// throws, but a null name is accepted.
			InstanceInfo value = new InstanceInfo(name, instance), ret = instances.GetOrAdd(key, value);
			if (ret == value)
			{ OnInstanceAdded(key, value); }
		}

		public T Remove<T>(String name)
		{
			Type type = typeof(T);
			InstanceInfo value;
			// The entry leaves the dictionary before Offline is published, so a replay racing with
			// this call finds it gone on its second lookup and does not announce it. Returns
			// default(T) when nothing was registered under the key.
			if (instances.TryRemove(new Tuple<Type, string>(type, name), out value))
			{
				Monitor.Enter(value.SyncObj);
				Events.Publish(this, type, InstanceNotifyEvent.Offline, value);
				Monitor.Exit(value.SyncObj);
				// The dynamic value is converted to T on return.
				return value.Instance;
			}
			return default(T);
		}

		public T Get<T>(String name)
		{
			return Get(typeof(T), name);
		}

		/// <summary>
		/// Returns null when the key is missing, and Get&lt;T&gt; converts that null to T.
		/// </summary>
		public dynamic Get(Type type, String name)
		{
			InstanceInfo instance = null;
			instances.TryGetValue(new Tuple<Type, string>(type, name), out instance);
			if (null == instance)
			{ return null; }
			return instance.Instance;
		}

		/// <summary>
		/// Calls the given listener with Online for each registered instance, whatever its type.
		/// Enumerating a ConcurrentDictionary does not block Add or Remove, so the re-check under
		/// the instance's lock skips entries removed in the meantime.
		/// </summary>
		private void Events_GlobalListener(object subscriber, EventsCallback<Type, InstanceNotifyEvent, IInstanceInfo> listener)
		{
			foreach (KeyValuePair<Tuple<Type, string>, InstanceInfo> instance in instances)
			{
				Monitor.Enter(instance.Value.SyncObj);
				try
				{
					InstanceInfo value;
					if (instances.TryGetValue(instance.Key, out value))
					{ listener(this, instance.Key.Item1, InstanceNotifyEvent.Online, value); }
				}
				finally
				{ Monitor.Exit(instance.Value.SyncObj); }
			}
		}

		/// <summary>
		/// Replays Online only for instances whose registered type equals forType exactly; a
		/// derived or implementing type does not match.
		/// </summary>
		private void Events_TopicListener(object subscriber, Type forType, InstanceNotifyEvent instanceNotifyEvent, EventsCallback<Type, InstanceNotifyEvent, IInstanceInfo> listener)
		{
			foreach (KeyValuePair<Tuple<Type, string>, InstanceInfo> instance in instances)
			{
				if (instance.Key.Item1 == forType)
				{ LockedTopicListener(instance.Key, listener); }
			}
		}

		/// <summary>
		/// Same per-type replay as the topic hook, used for context subscriptions.
		/// </summary>
		private void Events_ContextListener(object subscriber, Type forType, EventsCallback<Type, InstanceNotifyEvent, IInstanceInfo> listener)
		{
			foreach (KeyValuePair<Tuple<Type, string>, InstanceInfo> instance in instances)
			{
				if (instance.Key.Item1 == forType)
				{ LockedTopicListener(instance.Key, listener); }
			}
		}

		/// <summary>
		/// Delivers one Online replay under the instance's lock, so it cannot interleave with that
		/// instance's Online from Add or its Offline from Remove.
		/// </summary>
		private void LockedTopicListener(Tuple<Type, String> key, EventsCallback<Type, InstanceNotifyEvent, IInstanceInfo> listener)
		{
			InstanceInfo value;
			if (instances.TryGetValue(key, out value))
			{
				Monitor.Enter(value.SyncObj);
				try
				{
					// Second lookup under the lock skips an instance removed between the first
					// lookup and acquiring the lock; value keeps the lock's owner for the exit.
					if (instances.TryGetValue(key, out InstanceInfo current))
					{ listener(this, key.Item1, InstanceNotifyEvent.Online, current); }
				}
				finally
				{ Monitor.Exit(value.SyncObj); }
			}
		}

		/// <summary>
		/// Runs only on the thread whose GetOrAdd inserted the entry.
		/// </summary>
		private void OnInstanceAdded(Tuple<Type, string> key, InstanceInfo info)
		{
			Monitor.Enter(info.SyncObj);
			// If a Remove ran first, the lookup fails and Online is not published for an instance
			// already gone; info keeps the lock's owner for the exit.
			if (instances.TryGetValue(key, out InstanceInfo current))
			{
				Events.Publish(this, key.Item1, InstanceNotifyEvent.Online, current);
			}
			Monitor.Exit(info.SyncObj);
		}

		#endregion // PublicMethods
	}
}
