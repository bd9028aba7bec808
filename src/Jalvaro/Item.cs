using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.Security.Permissions;
using System.Threading;
using System.Xml;
using Jalvaro.Security;

namespace Jalvaro
{
	public class Item : IItem, IDisposable
	{
		public const string TemplateId = "Template";
		private Item _root;

		private ItemEventDelegate _eventHandler;
		private bool _atomic;
		private ReaderWriterLockSlim _lock;

		private object _value;
		private Attributes _attributes;
		private Permissions _permissions;
		private ItemContainer _parent;
		private ItemEvents _events;

		private string _id;
		private Cryptographer _cryptographer;
		private Type _type;

		private object _data;

		/// <summary>
		/// The attributes on this item
		/// </summary>
		public Attributes Attributes
		{
			get { return _attributes; }
			set { _attributes = value; }
		}

		/// <summary>
		/// The permissions on this item
		/// </summary>
		public Permissions Permissions
		{
			get { return _permissions; }
			set { _permissions = value; }
		}

		/// <summary>
		/// Gets the Parent of this item.
		/// </summary>
		public ItemContainer Parent
		{
			get { return _parent; }
			
			private set { _parent = value; }
		}

		IItemContainer IItem.Parent
		{
			get { return Parent; }
		}

		private bool OnEvent(object context, string id, ItemEvent itemEvent, Item item)
		{
			// Copying the field first keeps a concurrent add or remove from changing the list
			// while it is invoked.
			var subscribers = _eventHandler;
			if (subscribers != null)
			{
				foreach (ItemEventDelegate subscriber in subscribers.GetInvocationList())
				{
					subscriber(context, id, itemEvent, item);
				}
			}
			// Always reports success, even with no subscribers.
			return true;
		}
			
		/// <summary>
		/// The data changed event
		/// <remarks>
		/// This event is triggered when the Value property is changed.
		/// </remarks>
		/// </summary>
		public event ItemEventDelegate EventHandler
		{
			add
			{
				// Lock-free add: retry the compare-exchange until no other thread has replaced the
				// delegate in between.
				for (var loaded = _eventHandler; ;)
				{
					var subscribers = (ItemEventDelegate)Delegate.Combine(loaded, value);

					var current = Interlocked.CompareExchange(ref _eventHandler, subscribers, loaded);
					if (current == loaded)
					{
						break;
					}
					loaded = current;
				}
				// The handler is also registered with the tree-wide dispatcher, so items sharing
				// Events see it.
				Events.Subscribe(value, OnEvent);
			}
			remove
			{
				// Removed from the local list with the same retry loop; the dispatcher relay, shared
				// by all subscribers, goes with the last one.
				for (var loaded = _eventHandler; ;)
				{
					var subscribers = (ItemEventDelegate)Delegate.Remove(loaded, value);

					var current = Interlocked.CompareExchange(ref _eventHandler, subscribers, loaded);
					if (current == loaded)
					{
						break;
					}
					loaded = current;
				}
				if (null == _eventHandler)
					Events.Unsubscribe(value, OnEvent);
			}
		}

		/// <summary>
		/// Gets a reference to the event dispatcher in the current item tree.
		/// </summary>
		public ItemEvents Events
		{
			get { return _events; }
			
			private set { _events = value; }
		}

		/// <summary>
		/// Gets the name of the item.
		/// </summary>
		public string Id
		{
			get { return _id; }
			internal set { _id = value; }
		}

		/// <summary>
		/// Gets the Cryptographer object to use for crypting and decrypting the items.
		/// </summary>
		public Cryptographer Cryptographer
		{
			get { return _cryptographer; }
			
			private set { _cryptographer = value; }
		}

		/// <summary>
		/// Gets the type of this item.
		/// </summary>
		public Type Type
		{
			get { return _type; }
			
			private set { _type = value; }
		}

		/// <summary>
		/// Gets if this member is an atomic object or not.
		/// </summary>
		public bool Atomic
		{
			get { return _atomic; }
		}
			
		/// <summary>
		/// Updates the value object stored in this item.
		/// </summary>
		public dynamic Value
		{
			get
			{
				// Atomic items skip the lock, so reads and writes of _value rely on reference
				// assignment alone.
				if (_atomic) return _value;

				_lock.EnterReadLock();
				var t = _value;
				_lock.ExitReadLock();
				return t;
			}
			set
			{
				bool changed;
				Set(value, out changed);
			}
		}

		/// <summary>
		/// Gets or sets the data object.
		/// <remarks>
		/// The data object handles stuff like images for rendering, or external data objects a Item like ADO.NET or similar. 
		/// It should not affect Item value object except in a very un-obvious way. 
		/// It is strictly to allow storage of data associated (but not part of) the Value.
		/// </remarks>
		/// </summary>
		public object Data
		{
			get { return _data; }
			set { _data = value; }
		}

		/// <summary>
		/// Sets the specified value to the given type.
		/// </summary>
		/// <param name="value">The value.</param>
		/// <param name="changed">The changed.</param>
		public void Set(object value, out bool changed)
		{
			changed = false;
			if (_atomic)
			{
				_value = Parse(Type, value, _value, out changed);
			}
			else
			{
				_lock.EnterWriteLock();
				try
				{
					_value = Parse(Type, value, _value, out changed);
				}
				finally
				{
					_lock.ExitWriteLock();
				}
			}
			// The event is published after the write lock is released, so handlers can read Value
			// without blocking.
			if (changed)
			{
				// The root passed here is the parent container for child items, or the item itself
				// when it has no parent.
				Events.Publish(_root, Id, ItemEvent.Changed, this);
			}
		}

		/// <summary>
		/// Gets the whole path for this item.
		/// </summary>
		public string Path
		{
			get
			{
				// Walks upward until a parent with an empty id, which marks the root and is left
				// out of the path.
				var path = Environment.SlashChar + Id;
				for(var item = Parent; item != null; item = item.Parent)
				{
					if (string.IsNullOrEmpty(item.Id))
						break;
					path = Environment.SlashChar + item.Id + path;	
				}
				return path;	
			}
		}

		/// <summary>
		/// Determines whether the item exist within one or more containers that has Add permissions.
		/// </summary>
		/// <returns>
		///   <c>true</c> if [is in writable container] [the specified path]; otherwise, <c>false</c>.
		/// </returns>
		public bool InWritableContainer()
		{
			Item item = this;
			do
			{
				// Permissions of this item count too, not only those of its containers.
				if (item.Permissions.HasFlag(Permissions.Add))
					return true;

				item = item.Parent;
			} while (item != null);
			return false;
		}
		/// <summary>
		/// Initializes a new instance of the <see cref="Item" /> class.
		/// </summary>
		private Item()
		{
            // Recursion is allowed so a handler or override can re-enter the lock on the same
            // thread.
            _lock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
			Attributes = Attributes.None;
			Permissions = Permissions.None;
		}	

		/// <summary>
		/// Determines whether this item is encrypted recursive
		/// </summary>
		/// <returns>
		///   <c>true</c> if [is encrypted recursive] [the specified item]; otherwise, <c>false</c>.
		/// </returns>
		public bool IsEncryptedRecursive()
		{
			for (var item = this;
				!ReferenceEquals(item, null);
				item = item.Parent)
			{
				var encrypted = item.Attributes.HasFlag(Attributes.Encrypt);
				if (encrypted)
					return true;
			}
			return false;
		}

		/// <summary>
		/// ctor, used to create a duplicate instance.
		/// </summary>
		/// <param name="item">The item to duplicate in data and values.</param>
		public Item(Item item)
		{
			_lock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
			// A duplicate is detached: it becomes its own root with a fresh event dispatcher.
			SetParent(null);
			Cryptographer = item.Cryptographer;
			Id = item.Id;
			_atomic = item._atomic;
			Type = item.Type;
			Attributes = item.Attributes;
			Permissions = item.Permissions;
			// Set before Data, this goes through Parse and may publish Changed on the new
			// dispatcher.
			this.Value = item.Value;
			Data = item.Data;
		}
		public Item(ItemContainer parent, string id, bool atomic, Type type, object value) : this(parent, id, atomic, type, Attributes.None, Permissions.Modify, value)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Item" /> class.
		/// </summary>
		/// <param name="parent">The parent.</param>
		/// <param name="id">The id.</param>
		/// <param name="type"> </param>
		/// <param name="attributes"> </param>
		/// <param name="value"> </param>
		/// <param name="permissions"> </param>
		/// <param name="atomic"></param>
		public Item(ItemContainer parent, string id, bool atomic, Type type, Attributes attributes, Permissions permissions, object value)
		{
			_lock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
			// SetParent runs first so the Cryptographer can be inherited from the parent.
			SetParent(parent);
			if (parent != null)
				Cryptographer = parent.Cryptographer;
			// Falls back to machine-scope data protection when no parent supplies one.
			if (Cryptographer == null)
				Cryptographer = new ProtectedDataCryptographer(DataProtectionScope.LocalMachine, null);
			Id = id;
			_atomic = atomic;
			Type = type;
			Attributes = attributes;
			Permissions = permissions;

			bool changed = false;
			// Written directly rather than through Set, so construction raises no Changed event.
			_value = Parse(type, value, _value, out changed);
		}

		#region IDisposable implementation

		public void Dispose()
		{
			// Safe to call twice; after disposal non-atomic Value access has no lock to use.
			if (_lock != null)
			{
				_lock.Dispose();
				_lock = null;
			}
		}

		#endregion

		/// <summary>
		/// Tries to parse the given value to the given type
		/// </summary>
		/// <param name="type">The type to parse to.</param>
		/// <param name="value">The value.</param>
		/// <param name="oldValue"></param>
		/// <param name="changed">TRUE when the casting succedded or data is very different.</param>
		/// <returns>The value in the proper type.</returns>
		public virtual object Parse(Type type, object value, object oldValue, out bool changed)
		{
			// A failed conversion logs, keeps the current _value and reports no change, so callers
			// never see an exception from here.
			try
			{
				var str = value as string;
				// Only string input is converted; other objects are stored as given, and strings
				// are kept as is for string and ItemContainer items.
				if (str != null && type != typeof (string) && type != typeof (ItemContainer))
				{
					if (type.IsEnum)
						value = Enum.Parse(type, str, true);
					else if (type == typeof (XmlDocument))
					{
						var doc = new XmlDocument();
						doc.LoadXml(str);
						value = doc;
					}
					else
					{
						// If the converter returns null the original string is stored unchanged,
						// so the stored value can differ from Type.
						TypeConverter converter = TypeDescriptor.GetConverter(type);
						var converted = converter.ConvertFrom(value);
						if (converted != null)
							value = converted;
					}
				}
				changed = true;

				// Change is reported unless the new value compares equal to the old one; values
				// that are not IComparable always count as changed.
				var comparable = value as IComparable;
				if (comparable != null && comparable.CompareTo(oldValue) == 0)
					changed = false;
			}
			catch (Exception e)
			{
				changed = false;
				value = _value;
				Log.Instance.Error(e, "Failed to set the property of the item {0} to the given value.", Id);
			}
			return value;
		}

		/// <summary>
		/// Returns a <see cref="System.String" /> that represents this instance.
		/// </summary>
		/// <returns>A <see cref="System.String" /> that represents this instance.</returns>
		public override string ToString()
		{
			if (_value == null)
				return "";
			// XML items print their full markup rather than the type name.
			if (typeof (XmlDocument) == Type)
				return ((XmlDocument)_value).OuterXml;
			return _value.ToString();
		}	

		internal virtual void SetParent(ItemContainer parent)
		{
			Parent = parent;
			// A parentless item owns its own dispatcher; children share the parent's so events
			// reach the whole tree.
			if (parent == null)
			{
				_root = this;
				Events = new ItemEvents();
				return;
			}
			_root = parent;
			Events = parent.Events;
		}

		public static string CombinePath(string path, string id)
		{
			return path + Environment.SlashChar + id;
		}

		/// <summary>
		/// Tries to parse, replace and commit a new value within a time zone item
		/// </summary>
		/// <param name="value">The value to convert it from.</param>
		/// <param name="item">The item.</param>
		/// <returns>True if the item is valid, false otherwise.</returns>
		public static bool TryParseChangeTimeZone(ref TimeZoneInfo value, Item item)
		{
			// Returns false without touching anything when the stored id already matches the
			// current zone.
			if (value.Id == (string)item.Value) return false;

			try
			{
				// An unknown id throws and lands in the catch below.
				value = TimeZoneInfo.FindSystemTimeZoneById((string)item.Value);
				return true;
			}
			catch
			{
				Log.Instance.Info("The time zone {0}:{1} did not exist.", item.Path, item.Value);
				// On failure the item is written back to the current zone id, which publishes a
				// Changed event if it differs.
				item.Value = value.Id;
				return false;
			}
		}

		/// <summary>
		/// Tries to parse, replace and commit a new value within a time of day item
		/// </summary>
		/// <param name="value">The value to convert it from.</param>
		/// <param name="item">The item.</param>
		/// <returns>True if the item is valid, false otherwise.</returns>
		public static bool TryParseChangeTimeOfDay(ref TimeSpan value, Item item)
		{
			try
			{
				var parsed = TimeSpan.Parse((string)item.Value);

				if (parsed == value)
				{
					return false;
				}
				// Only values below one day are accepted, e.g. "23:59" passes while "1.00:00" (24
				// hours) is rejected and reset.
				if (parsed.Ticks < TimeSpan.TicksPerDay)
				{
					value = parsed;
					return true;
				}
			}
			catch{}
			Log.Instance.Info("The time of day {0}:{1} was invalid.", item.Path, item.Value);
			// Parse errors and out-of-range values both fall through here and reset the item to
			// the current value's text.
			item.Value = value.ToString();
			return false;
		}
	}
}
