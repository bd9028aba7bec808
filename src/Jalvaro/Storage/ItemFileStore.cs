/*
 * Keeps an item container in step with an XML file: Read parses the file into the container, Write
 * serializes the container back, and a file watcher re-reads the file when it is edited on disk.
 * Reads also apply a sibling ".commands" file and then delete it. Every access goes through a
 * spin-locked busy flag. A request that arrives while another access is running only sets a
 * pending flag, and the thread holding access drains those flags in EndAccess before releasing.
 * Any read that meets a problem or runs a command sets _writePending, so the file is rewritten
 * from the container afterwards.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.ServiceModel;
using System.Threading;
using System.Xml;

using Jalvaro.Security;

#endregion Using Directives

namespace Jalvaro.Storage
{
///////////////////////////////////////////////////////////////////////////////
#region ItemFileStore

public class ItemFileStore : ItemStore, IDisposable
{
#region Declarations
	/// <summary>
	/// File layout: one configuration root holding one container named after the store's container,
	/// with nested container and item elements beneath it.
	/// </summary>
	private const string ConfigurationElement = @"configuration";
	private const string ContainerElement = @"container";
	private const string ItemElement = @"item";
	private const string NameAttribute = @"name";
	private const string TypeAttribute = @"type";
	private const string CommandAttribute = @"command";

	/// <summary>
	/// Types from these assemblies are written with their bare full name; all others get an
	/// assembly-qualified name (see WriteType).
	/// </summary>
	private static readonly HashSet<string> UnqualifiedAssemblies;

	private readonly string _path;
	private readonly FileSystemWatcher _watcher;
	/// <summary>
	/// SpinLock is a struct, so this field must not be readonly; otherwise Enter and Exit would run
	/// on copies.
	/// </summary>
	private SpinLock _lock;
	/// <summary>
	/// _busy is true while one thread holds access. The pending flags record requests that arrived
	/// meanwhile, and the read path also sets _writePending to force a rewrite.
	/// </summary>
	private bool _busy;
	private bool _readPending;
	private bool _writePending;
#endregion Declarations

#region Constructors
/////////////////////////////////////////////////////////////////////////
	static ItemFileStore()
	{
		UnqualifiedAssemblies = new HashSet<string>
		{
			@"UNREADABLE_ASSEMBLY_NAME_1",
			@"UNREADABLE_ASSEMBLY_NAME_2",
			@"UNREADABLE_ASSEMBLY_NAME_3"
		};
	}

	/// <summary>
	/// Nothing is loaded here; the container is filled only by Read or by a watcher event.
	/// </summary>
	public ItemFileStore(string path, ItemContainer container) : base(null, container)
	{
		_path = path;
		// Watches this one file, so that a change made on disk is read into the container.
		_watcher = new FileSystemWatcher(Path.GetDirectoryName(Path.GetFullPath(path)), Path.GetFileName(path));
		_watcher.Created += OnFileChanged;
		_watcher.Changed += OnFileChanged;
		_watcher.EnableRaisingEvents = true;
	}
#endregion Constructors

#region Public Methods
/////////////////////////////////////////////////////////////////////////
	public void Dispose()
	{
		// Only the watcher is released; the container is not written out.
		FileSystemWatcher fileSystemWatcher = _watcher;
		if (!ReferenceEquals(fileSystemWatcher, null))
		{
			fileSystemWatcher.EnableRaisingEvents = false;
			fileSystemWatcher.Created -= OnFileChanged;
			fileSystemWatcher.Changed -= OnFileChanged;
			fileSystemWatcher.Dispose();
		}
	}

/////////////////////////////////////////////////////////////////////////
	public override void Read()
	{
		// If another access is running, no read happens here and acquired stays false. The holder
		// performs the read later in EndAccess.
		bool acquired = false;
		try
		{
			BeginRead(ref acquired);
			if (acquired)
			{
				ReadAll();
			}
		}
		finally
		{
			if (acquired)
			{
				EndAccess();
			}
		}
	}

/////////////////////////////////////////////////////////////////////////
	public override void Write()
	{
		// As with Read, a write that finds the store busy is deferred to the current holder.
		bool acquired = false;
		try
		{
			BeginWrite(ref acquired);
			if (acquired)
			{
				WriteFile();
			}
		}
		finally
		{
			if (acquired)
			{
				EndAccess();
			}
		}
	}
#endregion Public Methods

#region Private Methods
/////////////////////////////////////////////////////////////////////////
	private void ReadAll()
	{
		// The main file is read with Modify, so its values overwrite existing items. The commands
		// file always gets Add, but gets Modify only when the main file is missing. For example,
		// with an existing main file, a command item naming an existing item leaves that item's
		// value unchanged.
		ReadFile(_path, Permissions.Modify);
		Permissions permissions = Permissions.Add;
		if (!File.Exists(_path))
		{
			permissions |= Permissions.Modify;
		}
		ReadCommands(permissions);
	}

/////////////////////////////////////////////////////////////////////////
	private void ReadCommands(Permissions permissions)
	{
		// For example, "app.xml" gives "app.xml.commands".
		string commandsPath = _path + @".commands";
		// A successfully applied commands file forces a rewrite so its effects are kept in the
		// main file. It is then deleted so it is not applied again; if deletion fails, it stays
		// and is read on the next read.
		if (ReadFile(commandsPath, permissions))
		{
			_writePending = true;
			Log.Instance.Info(@"Finished processing {0}. Deleting...", commandsPath);
			try
			{
				// Resets attributes such as ReadOnly, which would otherwise make Delete fail.
				File.SetAttributes(commandsPath, FileAttributes.Normal);
				File.Delete(commandsPath);
				return;
			}
			catch
			{
				Log.Instance.Error(@"Failed to delete ""{0}""", commandsPath);
				return;
			}
		}
	}

/////////////////////////////////////////////////////////////////////////
	private bool ReadFile(string location, Permissions permissions)
	{
		FileStream fileStream = null;
		XmlReader xmlReader = null;
		try
		{
			// A missing file is not an error and does not force a rewrite.
			if (!File.Exists(location))
			{
				return false;
			}
			try
			{
				// Tries up to five times, 20 ms apart, in case another process still holds the
				// file. If every attempt fails, fileStream stays null, XmlReader.Create throws,
				// and the catch below returns false.
				for (int i = 0; i < 5; i++)
				{
					try
					{
						fileStream = new FileStream(location, FileMode.Open, FileAccess.Read, FileShare.Read);
						break;
					}
					catch
					{
						Thread.Sleep(20);
					}
				}
				// Skipping comments, processing instructions and whitespace means each Read lands
				// only on elements, text or end tags.
				XmlReaderSettings settings = new XmlReaderSettings
				{
					IgnoreComments = true,
					IgnoreProcessingInstructions = true,
					IgnoreWhitespace = true
				};
				xmlReader = XmlReader.Create(fileStream, settings);
			}
			catch (Exception ex)
			{
				Log.Instance.Error(ex, @"Failed to create XmlReader for file ""{0}""", location);
				return false;
			}
			// MoveToContent skips the XML declaration and lands on the root element.
			XmlNodeType xmlNodeType = xmlReader.MoveToContent();
			if (xmlNodeType != XmlNodeType.Element || xmlReader.LocalName != ConfigurationElement)
			{
				_writePending = true;
				Log.Instance.Error(@"Missing required ""{1}"" element from ""{0}""", location, ConfigurationElement);
				return false;
			}
			// The first node after the root must be a container whose name equals Container.Id;
			// anything else leaves the container untouched and forces a rewrite.
			if (xmlReader.Read() && xmlReader.LocalName == ContainerElement && xmlReader.GetAttribute(NameAttribute) == Container.Id)
			{
				ReadContainer(xmlReader, Container, Container.IsEncryptedRecursive(), permissions);
				return true;
			}
			_writePending = true;
			Log.Instance.Error(@"Missing required ""{2}"" element ""{1}"" from ""{0}""", location, ConfigurationElement, Container.Id);
			return false;
		}
		catch (Exception ex2)
		{
			// Changes already applied to the container before the exception stay in place.
			_writePending = true;
			Log.Instance.Error(ex2, @"Failed to process XML from ""{0}""", location);
		}
		finally
		{
			if (xmlReader != null)
			{
				xmlReader.Dispose();
			}
			if (fileStream != null)
			{
				fileStream.Dispose();
			}
		}
		return false;
	}

/////////////////////////////////////////////////////////////////////////
	private void ReadContainer(XmlReader reader, ItemContainer context, bool inheritedEncryption, Permissions inheritedPermissions)
	{
		// An empty container element has no children and no end tag to stop at, so it returns with
		// the reader still on the element.
		if (reader.IsEmptyElement)
		{
			return;
		}
		inheritedEncryption = (inheritedEncryption || context.Attributes.HasFlag(Attributes.Encrypt));
		// The result is passed to ReadChildContainer as parentContainer. When it is null, new
		// child containers can be created only with Add permission.
		ItemContainer container = context.GetContainer(Cryptographer.Key);
		// Add flows down to every descendant once any container grants it. Modify is never gained
		// here.
		if (context.Permissions.HasFlag(Permissions.Add))
		{
			inheritedPermissions |= Permissions.Add;
		}
		// Child readers that consume a whole element leave the reader already on the next node and
		// set readNext to false, so that node is not skipped by an extra Read.
		bool readNext = true;
		while (true)
		{
			if (readNext)
			{
				if (!reader.Read())
				{
					break;
				}
			}
			else
			{
				readNext = true;
			}
			// Stops on this container's end tag; the caller's next Read moves past it.
			if (reader.NodeType == XmlNodeType.EndElement)
			{
				break;
			}
			string localName = reader.LocalName;
			if (localName == ContainerElement)
			{
				ReadChildContainer(reader, context, inheritedEncryption, container, inheritedPermissions, ref readNext);
			}
			else
			{
				// Unknown elements are skipped whole. The forced rewrite drops them, since
				// WriteContainer emits only containers and items.
				if (!(localName == ItemElement))
				{
					_writePending = true;
					string innerXml = reader.ReadInnerXml();
					readNext = false;
					Log.Instance.Error(@"Unsupported element ""{0}"" (Context: ""{1}"", xml: {2})", localName, context.Path, innerXml);
				}
				else
				{
					ReadItem(reader, context, inheritedEncryption, inheritedPermissions, ref readNext);
				}
			}
		}
	}

/////////////////////////////////////////////////////////////////////////
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private void ReadChildContainer(XmlReader reader, ItemContainer context, bool inheritedEncryption, ItemContainer parentContainer, Permissions inheritedPermissions, ref bool readNext)
	{
		// An existing item with this name is reused only if it is a container; otherwise the whole
		// subtree is skipped.
		string attribute = reader.GetAttribute(NameAttribute);
		Permissions permissions = inheritedPermissions;
		Item item = context.GetItem(attribute);
		ItemContainer itemContainer;
		bool attach = false;
		if (item != null)
		{
			itemContainer = (item as ItemContainer);
			if (itemContainer == null)
			{
				_writePending = true;
				reader.ReadInnerXml();
				readNext = false;
				Log.Instance.Error(@"Container ""{0}"" in ""{1}"" collides with existing value", attribute, context.Path);
				return;
			}
		}
		else
		{
			// The new container is created under parentContainer, attached with all permissions to
			// a container returned by SetPath for the context's path, and made writable. Its
			// contents are read with Modify.
			if (parentContainer != null)
			{
				ItemContainer pathContainer = new ItemContainer();
				pathContainer = (ItemContainer)pathContainer.SetPath(context.Path, false, typeof(ItemContainer), null);
				itemContainer = new ItemContainer(parentContainer, attribute);
				pathContainer.Attach(itemContainer, Permissions.All);
				itemContainer.Attributes &= ~Attributes.ReadOnly;
				attach = true;
				permissions |= Permissions.Modify;
			}
			else
			{
				// Without Add, the new container and everything inside it are skipped.
				if (!inheritedPermissions.HasFlag(Permissions.Add))
				{
					_writePending = true;
					string innerXml = reader.ReadInnerXml();
					readNext = false;
					Log.Instance.Error(@"Container ""{0}"" from ""{1}"" is not allowed to be added (xml: {2})", attribute, context.Path, innerXml);
					return;
				}
				// This container stays detached while its children are read, and gets Add and
				// Modify for its own contents.
				itemContainer = new ItemContainer();
				itemContainer = (ItemContainer)itemContainer.SetPath(Item.CombinePath(context.Path, attribute), false, typeof(ItemContainer), null);
				itemContainer.Permissions |= (Permissions.Add | Permissions.Modify);
				attach = true;
			}
		}
		// The command runs before the children are read; "remove" consumes the element, so nothing
		// inside it is applied.
		if (ExecuteContainerCommand(reader, itemContainer, ref readNext))
		{
			return;
		}
		ReadContainer(reader, itemContainer, inheritedEncryption, permissions);
		// Attaching only after reading means the context receives the container fully populated.
		if (attach)
		{
			context.Attach(itemContainer, Permissions.Add | Permissions.Modify);
		}
	}

/////////////////////////////////////////////////////////////////////////

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private bool ExecuteContainerCommand(XmlReader reader, ItemContainer context, ref bool readNext)
	{
		// Matched case-insensitively. The clear commands empty the container first, after which
		// its child elements are read into it. For example, command="clearitems" with two item
		// children leaves exactly those two items, subject to permissions.
		string command = reader.GetAttribute(CommandAttribute);
		if (command == null)
		{
			return false;
		}
		// The rewrite drops the command attribute, because WriteContainer never writes one, so the
		// command runs once.
		_writePending = true;
		Log.Instance.Info(@"Command: ""{0}"", Context: ""{1}""", command, context.Path);
		switch (command.ToLower())
		{
			case @"clear":
				context.Clear();
				return false;
			case @"clearcontainers":
				context.ClearContainers();
				return false;
			case @"clearitems":
				context.ClearItems();
				return false;
			case @"remove":
				context.Parent.Remove(context);
				reader.ReadInnerXml();
				readNext = false;
				return true;
		}
		Log.Instance.Error(@"Unsupported command ""{0}""", context.Path);
		return false;
	}

/////////////////////////////////////////////////////////////////////////
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private void ReadItem(XmlReader reader, ItemContainer context, bool inheritedEncryption, Permissions inheritedPermissions, ref bool readNext)
	{
		// The command and type attributes must be read before the content, whose reading moves the
		// reader past this element.
		string attribute = reader.GetAttribute(NameAttribute);
		// The command and type attributes must be read before the content, whose reading moves the
		// reader past this element.
		bool removed = ExecuteItemCommand(reader, context, attribute);
		string typeName = reader.GetAttribute(TypeAttribute);
		// The text unescaped, as WriteItem's WriteValue escaped it.
		string innerXml = reader.ReadElementContentAsString();
		// Reading the content already advanced the reader, so the caller must not call Read again.
		readNext = false;
		// A removed item's content was still consumed above, so the reader is positioned on the
		// next node.
		if (removed)
		{
			return;
		}
		bool attach;
		Item item = context.GetItem(attribute);
		string route;
		if (item != null)
		{
			// For an existing item, a type attribute must name that item's exact type.
			// Type.GetType returns null for an unknown name, which also fails this check, and the
			// value is ignored.
			if (!string.IsNullOrEmpty(typeName))
			{
				if (!inheritedPermissions.HasFlag(Permissions.Add))
				{
					_writePending = true;
					Log.Instance.Error(@"Container ""{0}"" in ""{1}"" collides with existing value and is not allowed to be re-typed", attribute, context.Path);
				}
				Type type2;
				try
				{
					type2 = Type.GetType(typeName);
				}
				catch (Exception exception)
				{
					_writePending = true;
					Log.Instance.Error(exception, @"Invalid type ""{0}"" for context ""{1}"" from ""{2}""", typeName, attribute, context.Path);
					return;
				}
				if (type2 != item.Type)
				{
					_writePending = true;
					Log.Instance.Error(@"Invalid type ""{0}"" for item ""{1}""", typeName, item.Path);
					return;
				}
			}
			attach = false;
			route = item.Path;
		}
		else
		{
			if (inheritedPermissions.HasFlag(Permissions.Add))
			{
				Type type;
				try
				{
					// A missing type attribute makes GetType throw and the item is skipped. An
					// unknown name yields null, and such an item gets its value but is not
					// attached (see below).
					type = Type.GetType(typeName);
				}
				catch (Exception exception2)
				{
					_writePending = true;
					if (typeName == null)
					{
						typeName = string.Empty;
					}
					Log.Instance.Error(exception2, @"Invalid type ""{0}"" for context ""{1}"" from ""{2}""", typeName, attribute, context.Path);
					return;
				}
				item = new Item((ItemContainer)null, attribute, true, type, null);
				attach = true;
				route = Item.CombinePath(context.Path, attribute);
			}
			else
			{
				_writePending = true;
				Log.Instance.Warning(@"Item ""{0}"" from ""{1}"" is not allowed to be added (Xml: {2})", attribute, context.Path, innerXml);
				return;
			}
		}
		// Values land only on new items or where Modify is inherited; the main file has Modify,
		// while the commands file has it only when the main file is missing.
		if (attach || inheritedPermissions.HasFlag(Permissions.Modify))
		{
			// The item's path is passed to Decrypt as the route; WriteItem passes the same path to
			// Encrypt.
			if (inheritedEncryption || item.Attributes.HasFlag(Attributes.Encrypt))
			{
				SetDecryptedValue(item, innerXml, route);
			}
			else
			{
				item.Value = innerXml;
			}
			if (null == item.Type)
			{
				attach = false;
			}
		}
		// A new item is attached only after its value has been set.
		if (attach)
		{
			context.Attach(item, Permissions.Add | Permissions.Modify);
		}
	}

/////////////////////////////////////////////////////////////////////////
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private bool ExecuteItemCommand(XmlReader reader, ItemContainer context, string name)
	{
		// Matched case-sensitively, unlike container commands, and only "remove" is handled. Any
		// other command is logged and the item is then read normally.
		string command = reader.GetAttribute(CommandAttribute);
		if (command == null)
		{
			return false;
		}
		_writePending = true;
		if (command == @"remove")
		{
			context.RemovePath(name);
			Log.Instance.Info(@"Removed ""{0}"" from ""{1}""", name, context.Path);
			return true;
		}
		Log.Instance.Error(@"Unsupported command ""{0}""", context.Path);
		return false;
	}

/////////////////////////////////////////////////////////////////////////
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private void SetDecryptedValue(Item item, string xmlValue, string route)
	{
		// A CryptographicException is taken to mean the stored text is plaintext. It is kept as
		// the value, and the forced rewrite stores it encrypted. Any other failure leaves the
		// value unchanged.
		try
		{
			string value = item.Cryptographer.Decrypt(xmlValue, route, null);
			item.Value = value;
		}
		catch (CryptographicException)
		{
			_writePending = true;
			try
			{
				item.Value = xmlValue;
				Log.Instance.Warning(@"Item ""{0}"" is set to encrypt but is stored raw. Re-writing to encrypt.", item.Path);
			}
			catch
			{
				Log.Instance.Error(@"Failed to store requested value ({0}) for ""{1}""", xmlValue, item.Path);
			}
		}
		catch (Exception exception)
		{
			_writePending = true;
			Log.Instance.Error(exception, @"Failed to store requested value ({0}) for ""{1}""", xmlValue, item.Path);
		}
	}

/////////////////////////////////////////////////////////////////////////
	public bool Write(object context, string id, ItemEvent itemEvent, Item item)
	{
		// Behaves exactly like Write() and returns true even when the write was deferred or
		// failed.
		bool acquired = false;
		try
		{
			BeginWrite(ref acquired);
			if (acquired)
			{
				WriteFile();
			}
		}
		finally
		{
			if (acquired)
			{
				EndAccess();
			}
		}
		return true;
	}

/////////////////////////////////////////////////////////////////////////
	private void WriteFile()
	{
		// FileMode.Create cannot open a read-only file, so the flag is cleared first.
		ClearReadOnly();
		FileStream fileStream = null;
		XmlWriter xmlWriter = null;
		try
		{
			try
			{
				// Same retry as ReadFile. FileMode.Create truncates an existing file, and if every
				// attempt fails the null stream makes XmlWriter.Create throw.
				for (int i = 0; i < 5; i++)
				{
					try
					{
						fileStream = new FileStream(_path, FileMode.Create, FileAccess.Write, FileShare.Read);
						break;
					}
					catch
					{
						Thread.Sleep(20);
					}
				}
				XmlWriterSettings settings = new XmlWriterSettings
				{
					Indent = true,
					IndentChars = @"  "
				};
				xmlWriter = XmlWriter.Create(fileStream, settings);
				xmlWriter.WriteStartElement(ConfigurationElement);
				// The top container starts with no inherited Add flag, so types appear only below
				// containers that grant Add.
				WriteContainer(xmlWriter, Container, Container.IsEncryptedRecursive(), false);
				xmlWriter.WriteEndElement();
			}
			catch (Exception ex)
			{
				Log.Instance.Error(ex, @"Failed to write configuration ""{0}""", _path);
			}
		}
		finally
		{
			if (xmlWriter != null)
			{
				xmlWriter.Dispose();
			}
			if (fileStream != null)
			{
				fileStream.Dispose();
			}
		}
		Log.Instance.Info(@"Wrote ""{0}""", _path);
	}

/////////////////////////////////////////////////////////////////////////
	private void ClearReadOnly()
	{
		try
		{
			if (File.Exists(_path))
			{
				FileAttributes attributes = File.GetAttributes(_path);
				if (attributes.HasFlag(FileAttributes.ReadOnly))
				{
					attributes &= ~FileAttributes.ReadOnly;
					File.SetAttributes(_path, attributes);
				}
			}
		}
		catch (Exception ex)
		{
			Log.Instance.Error(ex);
		}
	}

/////////////////////////////////////////////////////////////////////////
	private void WriteContainer(XmlWriter writer, ItemContainer context, bool inheritedEncryption, bool inheritedPermissions)
	{
		// Encryption and Add accumulate downward, as they do when reading.
		inheritedEncryption |= context.Attributes.HasFlag(Attributes.Encrypt);
		inheritedPermissions |= context.Permissions.HasFlag(Permissions.Add);
		writer.WriteStartElement(ContainerElement);
		writer.WriteAttributeString(NameAttribute, context.Id);
		foreach (Item item in context.Items)
		{
			// Items whose Id equals Cryptographer.Key are never written to the file.
			if (item.Id != Cryptographer.Key)
			{
				ItemContainer itemContainer = item as ItemContainer;
				if (itemContainer != null)
				{
					WriteContainer(writer, itemContainer, inheritedEncryption, inheritedPermissions);
				}
				else
				{
					WriteItem(writer, item, inheritedEncryption, inheritedPermissions);
				}
			}
		}
		writer.WriteEndElement();
	}

/////////////////////////////////////////////////////////////////////////
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private void WriteItem(XmlWriter writer, Item item, bool inheritedEncryption, bool inheritedPermissions)
	{
		bool encrypt = inheritedEncryption || item.Attributes.HasFlag(Attributes.Encrypt);
		writer.WriteStartElement(ItemElement);
		writer.WriteAttributeString(NameAttribute, item.Id);
		// Types are written only where Add is granted, which is the only place ReadItem needs one
		// to create an item.
		if (inheritedPermissions)
		{
			WriteType(writer, item.Type);
		}
		// WriteValue escapes the text; ReadElementContentAsString unescapes it on reading.
		if (encrypt)
		{
			var value = item.Cryptographer.Encrypt(item.Value, item.Path);
			writer.WriteValue(value);
		}
		else
		{
			writer.WriteValue(item.Value.ToString());
		}
		writer.WriteEndElement();
	}

/////////////////////////////////////////////////////////////////////////
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private static void WriteType(XmlWriter writer, Type type)
	{
		// Only the simple assembly name is kept. For example, type Foo.Bar from "Foo.Lib,
		// Version=…" becomes "Foo.Bar, Foo.Lib", so Type.GetType resolves it against whichever
		// version is loaded.
		string value = type.FullName;
		string assemblyName = type.Assembly.FullName.Split(',')[0];
		if (!UnqualifiedAssemblies.Contains(assemblyName))
		{
			value = Assembly.CreateQualifiedName(assemblyName, value);
			writer.WriteAttributeString(TypeAttribute, value);
			return;
		}
		writer.WriteAttributeString(TypeAttribute, value);
	}
#endregion Private Methods

#region Helpers
/////////////////////////////////////////////////////////////////////////
	private void BeginRead(ref bool acquired)
	{
		bool lockTaken = false;
		try
		{
			// The lock guards only the flags and is never held during file I/O.
			_lock.Enter(ref lockTaken);
			if (_busy)
			{
				Log.Instance.Debug(@"Storage ""{0}"" write busy", _path);
				_readPending = true;
				acquired = false;
			}
			else
			{
				_busy = true;
				// The watcher is off while access is held, so the store's own write does not
				// trigger a re-read.
				_watcher.EnableRaisingEvents = false;
				acquired = true;
			}
		}
		finally
		{
			if (lockTaken)
			{
				_lock.Exit();
			}
		}
	}

/////////////////////////////////////////////////////////////////////////
	private void BeginWrite(ref bool acquired)
	{
		bool lockTaken = false;
		try
		{
			// A write that finds the store busy is remembered, and the current holder performs it
			// in EndAccess.
			_lock.Enter(ref lockTaken);
			if (_busy)
			{
				Log.Instance.Debug(@"Storage ""{0}"" read busy", _path);
				_writePending = true;
				acquired = false;
			}
			else
			{
				_busy = true;
				_watcher.EnableRaisingEvents = false;
				acquired = true;
			}
		}
		finally
		{
			if (lockTaken)
			{
				_lock.Exit();
			}
		}
	}

/////////////////////////////////////////////////////////////////////////
	private void EndAccess()
	{
		try
		{
			// Drains pending requests until none remain, handling writes before reads. For
			// example, a write requested during a read runs after the read, then a final pass
			// finds nothing pending and clears _busy.
			while (true)
			{
				TakePending(out var write, out var read);
				if (!write && !read)
				{
					break;
				}
				if (write)
				{
					WriteFile();
				}
				if (read)
				{
					ReadAll();
				}
			}
		}
		finally
		{
			try
			{
				// Errors are swallowed, for example when the watcher has already been disposed.
				_watcher.EnableRaisingEvents = true;
			}
			catch
			{
			}
		}
	}

/////////////////////////////////////////////////////////////////////////
	private void TakePending(out bool write, out bool read)
	{
		// Hands out at most one request per call, writes first. _busy is cleared under the lock
		// only when nothing is pending, so a later request is handled by its own caller.
		bool lockTaken = false;
		try
		{
			_lock.Enter(ref lockTaken);
			if (_writePending)
			{
				_writePending = false;
				Log.Instance.Debug(@"Storage ""{0}"" read requested, write handling", _path);
				write = true;
				read = false;
			}
			else if (_readPending)
			{
				_readPending = false;
				Log.Instance.Debug(@"Storage ""{0}"" write requested, read handling", _path);
				write = false;
				read = true;
			}
			else
			{
				_busy = false;
				write = false;
				read = false;
			}
		}
		finally
		{
			if (lockTaken)
			{
				_lock.Exit();
			}
		}
	}

/////////////////////////////////////////////////////////////////////////
	private void OnFileChanged(object sender, FileSystemEventArgs e)
	{
		// Runs on the watcher's callback thread; exceptions are logged so they do not escape the
		// event.
		Log.Instance.Info("Configuration file \"{0}\" changed; ({1})", _path, e.ChangeType);
		try
		{
			Read();
		}
		catch (Exception exception)
		{
			Log.Instance.Error(exception, "Error reading: \"{0}\"", _path);
		}
	}
#endregion Helpers

}
#endregion ItemFileStore

}
