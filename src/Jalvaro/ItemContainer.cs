/*
 * Keeps a tree of named items: each container maps child ids to items in a concurrent dictionary,
 * and nested containers form the branches. Paths split on Environment.SlashChar walk this tree for
 * lookup, creation and removal. Additions, removals and merges go through the private Update and
 * RemoveItem methods, which collect the containers they changed in a list. The public entry points
 * then pass that list to NotifyChangedUpBatch, so Change events climb toward the root once per
 * call. Serialize writes the tree as nested Container and Item elements, and Deserialize reads
 * that shape back through AddContainer and Attach.
 */
namespace Jalvaro
{
  using System;
  using System.Collections.Concurrent;
  using System.Collections.Generic;
  using System.Reflection;
  using System.Security.Cryptography.X509Certificates;
  using System.Xml;

  public partial class ItemContainer : Item, IItemContainer
  {
    /// <summary>
    /// Keyed by child id, so two children of one container can never share an id, though the same
    /// id may appear in different containers.
    /// </summary>
    private ConcurrentDictionary<string, Item> items = new ConcurrentDictionary<string, Item>();

    /// <summary>
    /// Hides the base Items with the values of the child map: direct children only, containers and
    /// leaves alike.
    /// </summary>
    public new ICollection<Item> Items
    {
      get { return this.items.Values; }
    }

    /// <summary>
    /// Collects leaves depth first. A child container contributes its own flattened leaves instead
    /// of itself, so root {a, b {c}, d {}} gives [a, c] and empty containers vanish.
    /// </summary>
    public List<Item> FlatItems
    {
      get
      {
        var items = new List<Item>();
        foreach (var child in this.items.Values)
        {
          var childAsContainer = child as ItemContainer;
          if (null != childAsContainer)
          {
            items.AddRange(childAsContainer.FlatItems);
          }
          else
          {
            items.Add(child);
          }
        }

        return items;
      }
    }

    private X509Certificate2 certificate;
    public X509Certificate2 Certificate
    {
      get { return this.certificate; }

      set { this.certificate = value; }
    }

    /// <summary>
    /// Update passes the source container here when building a copy. The child map starts empty,
    /// and Update fills it afterwards.
    /// </summary>
    public ItemContainer(ItemContainer container)
      : base(container)
    {
      this.items = new ConcurrentDictionary<string, Item>();
    }

    public override string ToString()
    {
      return this.Id;
    }

    /// <summary>
    /// After the base class records the new parent, each direct child is pointed back at this
    /// container, which recurses through child containers.
    /// </summary>
    internal override void SetParent(ItemContainer container)
    {
      base.SetParent(container);
      foreach (var item in this.items.Values)
      {
        item.SetParent(this);
      }
    }

    /// <summary>
    /// Walks the path one segment at a time and descends whenever the found item is a container. A
    /// missing segment stops the walk with null. A path with no segments, such as "/", also returns
    /// null. For "a/b", where container a holds leaf b, the result is b.
    /// </summary>
    public Item GetItemFromPath(string path)
    {
      Item item = null;
      ItemContainer container = this;
      var ids = path.Split(Environment.SlashChar.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
      for (int i = 0; i < ids.Length; ++i)
      {
        item = container.GetItem(ids[i]);
        if (null == item)
        {
          break;
        }

        if (item is ItemContainer)
        {
          container = item as ItemContainer;
        }
      }

      return item;
    }

    /// <summary>
    /// Matches by Id only, first among direct children and then depth first through child
    /// containers, stopping at the first hit. Any item that merely shares an id with a descendant
    /// counts as a child.
    /// </summary>
    public bool IsChild(Item item)
    {
      bool child = this.items.ContainsKey(item.Id);
      if (false == child)
      {
        foreach (var existingItem in this.items.Values)
        {
          var existingContainer = existingItem as ItemContainer;
          if (null != existingContainer)
          {
            child = existingContainer.IsChild(item);
            if (true == child)
            {
              break;
            }
          }
        }
      }

      return child;
    }

    /// <summary>
    /// Each removal goes through Remove, so every removed child sends its own Change notification
    /// up the tree.
    /// </summary>
    public void Clear()
    {
      foreach (var item in this.Items)
      {
        if (Constants.Template != item.Id)
        {
          this.Remove(item);
        }
      }
    }

    /// <summary>
    /// Removes child containers except one whose id is Constants.Template; leaves stay.
    /// </summary>
    public void ClearContainers()
    {
      foreach (var item in this.Items)
      {
        if ((item is ItemContainer) && (Constants.Template != item.Id))
        {
          this.Remove(item);
        }
      }
    }

    /// <summary>
    /// Removes leaves only. A leaf with the template id is still kept, because RemoveItem refuses
    /// that id.
    /// </summary>
    public void ClearItems()
    {
      foreach (var item in this.Items)
      {
        if (!(item is ItemContainer))
        {
          this.Remove(item);
        }
      }
    }

    public Item GetItem(string id)
    {
      Item item = null;
      this.items.TryGetValue(id, out item);
      return item;
    }

    /// <summary>
    /// Same lookup as GetItem, typed for the interface; item is null when the result is false.
    /// </summary>
    public bool TryGetItem(string id, out IItem item)
    {
      Item gItem = null;
      var result = this.items.TryGetValue(id, out gItem);
      item = gItem;

      return result;
    }

    public bool TryGetItem(string id, out Item item)
    {
      return this.items.TryGetValue(id, out item);
    }

    IItem IItemContainer.Set(string Id, dynamic value)
    {
      return this.Set(Id, value);
    }

    /// <summary>
    /// A candidate item is built before the lookup, and GetOrAdd stores it only if the id is free.
    /// Reference equality with the returned item tells whether the candidate was stored. Only then
    /// is created set, Added published and Change sent up starting from the parent. An existing
    /// entry is returned untouched, with its old value.
    /// </summary>
    public Item GetOrAddItem(string id, dynamic value, object data, out bool created)
    {
      created = false;

      Type type = value.GetType();
      Item item = new Item(this, id, ItemContainer.IsValueType(type), type, value);

      item.Data = data;
      Item actualItem = this.items.GetOrAdd(id, item);
      if (item == actualItem)
      {
        created = true;
        this.Events.Publish(this, this.Id, ItemEvent.Added, actualItem);
        NotifyChangedUp(this.Parent);
      }

      return actualItem;
    }

    /// <summary>
    /// XmlResolver is set to null so loading does not fetch external resources named in the text.
    /// The parsed tree is attached with attachSetting: an existing container of the same id is
    /// merged into rather than replaced, and without Add the parsed container comes back
    /// unattached.
    /// </summary>
    public ItemContainer AddContainerXml(string xml, Permissions attachSetting)
    {
      var container = new ItemContainer();
      var document = new XmlDocument();
      document.XmlResolver = null;
      document.LoadXml(xml);
      container.Deserialize(document.DocumentElement);

      return this.Attach(container, attachSetting) as ItemContainer;
    }

    /// <summary>
    /// If the id already holds a leaf, GetContainer yields null, Attach returns that leaf, and the
    /// cast makes the result null.
    /// </summary>
    public ItemContainer AddContainer(string id)
    {
      var item = this.GetContainer(id);
      if (null != item)
      {
        return item;
      }

      return this.Attach(new ItemContainer(this, id), Permissions.Add) as ItemContainer;
    }

    /// <summary>
    /// On an existing container only the permissions are overwritten; its children and attributes
    /// stay.
    /// </summary>
    public ItemContainer AddContainer(string id, Permissions permissions)
    {
      var item = this.GetContainer(id);
      if (null == item)
      {
        var container = new ItemContainer(this, id);
        container.Permissions = permissions;
        item = this.Attach(container, Permissions.Add) as ItemContainer;
      }
      else
      {
        item.Permissions = permissions;
      }

      return item;
    }

    public ItemContainer AddContainer(string id, Attributes attributes, Permissions permissions)
    {
      var item = this.GetContainer(id);
      if (null == item)
      {
        item = this.Attach(new ItemContainer(this, id, attributes, permissions), Permissions.Add) as ItemContainer;
      }
      else
      {
        item.Attributes = attributes;
        item.Permissions = permissions;
      }

      return item;
    }

    /// <summary>
    /// Returns null both when the id is absent and when it holds a leaf.
    /// </summary>
    public ItemContainer GetContainer(string id)
    {
      Item item = this.GetItem(id);
      if (null == item)
      {
        return null;
      }

      return item as ItemContainer;
    }

    public Item SetPath(string path, dynamic value)
    {
      Type valueType = value.GetType();
      return this.SetPath(path, ItemContainer.IsValueType(valueType), valueType, value);
    }

    /// <summary>
    /// Every segment but the last becomes a container, created or reused through AddContainer. The
    /// last becomes a leaf via Set, unless type is ItemContainer, in which case it is a container
    /// too. For "a/b/c" with int 5, containers a and b are ensured and c is set to 5 inside b. An
    /// empty path returns null.
    /// </summary>
    public Item SetPath(string path, bool atomic, Type type, dynamic value)
    {
      var ids = path.Split(Environment.SlashChar.ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
      Item item = null;
      ItemContainer container = this;
      for (int i = 0; i < ids.Length; ++i)
      {
        if ((ids.Length - 1) == i && type != typeof(ItemContainer))
        {
          item = container.Set(ids[i], atomic, type, value);
        }
        else
        {
          item = container = container.AddContainer(ids[i]);
        }
      }

      return item;
    }

    /// <summary>
    /// Removal runs on the found item's own parent, so a nested path removes from the container
    /// that actually holds it.
    /// </summary>
    public Item RemovePath(string path)
    {
      var item = this.GetItemFromPath(path);
      // The template entry cannot be removed and yields null.
      if (null != item)
      {
        return item.Parent.Remove(item);
      }

      return null;
    }

    /// <summary>
    /// Exactly bool, byte, short, ushort, int, uint and float count as atomic here; string, long,
    /// double and every other type do not.
    /// </summary>
    internal static bool IsValueType(Type type)
    {
      return (type == typeof(bool) ||
        type == typeof(byte) ||
        type == typeof(short) ||
        type == typeof(ushort) ||
        type == typeof(int) ||
        type == typeof(uint) ||
        type == typeof(float));
    }

    /// <summary>
    /// The atomic flag and the type are inferred from the runtime type of value, which therefore
    /// must not be null.
    /// </summary>
    public Item Set(string id, dynamic value)
    {
      Type type = value.GetType();
      return this.Set(id, ItemContainer.IsValueType(type), type, value);
    }

    /// <summary>
    /// Attributes are ORed in, so flags already on an existing item are kept; the six-argument
    /// overload replaces them instead.
    /// </summary>
    public Item Set(string id, dynamic value, Attributes attributes)
    {
      Type type = value.GetType();
      Item item = this.Set(id, ItemContainer.IsValueType(type), type, value);

      item.Attributes |= attributes;
      return item;
    }

    /// <summary>
    /// A new id is attached with Permissions.All. For an existing id the atomic and type arguments
    /// are ignored and only the value is updated. Change is sent up from this container when
    /// item.Set reports a change.
    /// </summary>
    public Item Set(string id, bool atomic, Type type, dynamic value)
    {
      var item = this.GetItem(id);
      if (null == item)
      {
        item = this.Attach(new Item(this, id, atomic, type, value), Permissions.All);
      }
      else
      {
        bool changedDescendant = false;
        item.Set(value, out changedDescendant);
        if (true == changedDescendant)
        {
          this.NotifyChangedUp(this);
        }
      }

      return item;
    }

    /// <summary>
    /// Overwrites attributes and permissions after setting, so an existing item loses its previous
    /// flags.
    /// </summary>
    public Item Set(string id, bool atomic, Type type, dynamic value, Attributes attributes, Permissions permissions)
    {
      Item item = this.Set(id, atomic, type, value);
      item.Attributes = attributes;
      item.Permissions = permissions;

      return item;
    }

    /// <summary>
    /// Climbs from container toward the root. At each step the child publishes Change with its
    /// parent as sender. A container without a parent publishes nothing. Starting at b in root/a/b
    /// publishes for b, then for a.
    /// </summary>
    private void NotifyChangedUp(ItemContainer container)
    {
      while(null != container)
      {
        var child = container;
        container = child.Parent;
        if (null != container)
        {
          child.Events.Publish(container, child.Id, ItemEvent.Change, child);
        }
      }
    }

    /// <summary>
    /// Each changed container first publishes its own Change to its parent; the climb then
    /// continues from the parent of the last one in the list. Removing a leaf from b in root/a/b
    /// gives [b]: b publishes, then NotifyChangedUp(a) publishes for a and stops at root.
    /// </summary>
    private void NotifyChangedUpBatch(List<ItemContainer> changedContainers)
    {
      if (0 != changedContainers.Count)
      {
        ItemContainer parent = null;
        foreach (var child in changedContainers)
        {
          parent = child.Parent;
          child.Events.Publish(parent, child.Id, ItemEvent.Change, child);
        }

        this.NotifyChangedUp(parent);
      }
    }

    /// <summary>
    /// The steps run in this order: detach from the map, dispose, publish Removed, clear the
    /// parent, record this container as changed. Dispose exceptions are swallowed, so a failing
    /// item is still removed and reported. A container without a parent publishes Removed a second
    /// time, keyed by the removed item's id. Upward notification is left to the caller through
    /// changedContainers.
    /// </summary>
    private Item RemoveItem(Item item, List<ItemContainer> changedContainers)
    {
      if (0 == string.Compare(Constants.Template, item.Id))
      {
        return null;
      }

      Item value;
      if (false == this.items.TryRemove(item.Id, out value))
      {
        return null;
      }

      try
      {
        value.Dispose();
      }
      catch
      { }

      this.Events.Publish(this, this.Id, ItemEvent.Removed, value);
      if (null == Parent)
      {
        this.Events.Publish(this, item.Id, ItemEvent.Removed, value);
      }

      value.SetParent(null);
      if (false == changedContainers.Contains(this))
      {
        changedContainers.Add(this);
      }

      return value;
    }

    IItem IItemContainer.RemoveId(string id)
    {
      return this.RemoveById(id);
    }

    private IItem RemoveById(string id)
    {
      var item = this.GetItem(id);
      if (null != item)
      {
        return this.Remove(item);
      }

      return null;
    }

    /// <summary>
    /// Uses its own changed list, so the climb happens once for this single removal.
    /// </summary>
    public Item Remove(Item item)
    {
      var changedContainers = new List<ItemContainer>();
      var removed = this.RemoveItem(item, changedContainers);

      this.NotifyChangedUpBatch(changedContainers);

      return removed;
    }

    public Item RemoveId(string id)
    {
      Item item;
      if (this.items.TryGetValue(id, out item))
      {
        return this.Remove(item);
      }

      return null;
    }

    /// <summary>
    /// Merges every item of container into this one. Only when both the requested permissions and
    /// this container's own permissions include Remove does it then drop items whose id is absent
    /// from container. Those removals use RemoveItem, so their notifications join the same batch.
    /// </summary>
    private void Update(ItemContainer container, Permissions permissions, List<ItemContainer> changedContainers, bool isRoot)
    {
      foreach (var item in container.Items)
      {
        this.Update(item, permissions, changedContainers, isRoot);
      }

      if (permissions.HasFlag(Permissions.Remove) && this.Permissions.HasFlag(Permissions.Remove))
      {
        // Removed undeclared
        foreach (var item in this.Items)
        {
          if (false == container.HasId(item.Id))
          {
            // Remove item then test next one
            this.RemoveItem(item, changedContainers);
          }
        }
      }
    }

    /// <summary>
    /// Runs with isRoot true. Items missing here are added as new ItemContainer(right) or new
    /// Item(item) objects, and the source items are not reparented. One batched Change climb
    /// follows the whole merge.
    /// </summary>
    public void Update(ItemContainer container, Permissions updateSetting)
    {
      var changedContainers = new List<ItemContainer>();
      this.Update(container, updateSetting, changedContainers, true);
      this.NotifyChangedUpBatch(changedContainers);
    }

    /// <summary>
    /// Returns the item now held under item.Id. If the id is absent and Add is allowed: with isRoot
    /// false the item itself is reparented and added; with isRoot true a new object is attached
    /// instead. If the id is present: a leaf source sets the value when Modify is allowed, and a
    /// container source merges into an existing container or is ignored when the existing entry is
    /// a leaf. Without Add, the passed item is returned unattached.
    /// </summary>
    private Item Update(Item item, Permissions permissions, List<ItemContainer> changedContainers, bool isRoot)
    {
      Item left = null;
      bool notifyParent = false;
      bool notifyChanged = false;
      var right = item as ItemContainer;

      if (false == this.items.TryGetValue(item.Id, out left))
      {
        if (permissions.HasFlag(Permissions.Add))
        {
          if (false == isRoot)
          {
            var oldParent = item.Parent;
            item.SetParent(this);
            // TryAdd fails when the id was added after the TryGetValue check; the old parent is
            // restored then.
            if (true == this.items.TryAdd(item.Id, item))
            {
              notifyParent = notifyChanged = true;
            }
            else
            {
              item.SetParent(oldParent);
            }
          }
          else if (null != right)
          {
            var container = new ItemContainer(right);
            container.Update(right, permissions, changedContainers, isRoot);
            this.Attach(container, permissions); // this will fire the add/remove event for nested updates
          }
          else
          {
            this.Attach(new Item(item), permissions);  // this will fire the add/remove event for nested updates
          }
        }
      }
      else
      {
        if (null == right)
        {
          if (permissions.HasFlag(Permissions.Modify))
          {
            left.Set(item.Value, out notifyChanged);
          }
        }
        else
        {
          var leftContainer = left as ItemContainer;
          leftContainer?.Update(right, permissions, changedContainers, isRoot);
        }

        item = left;
      }

      // Added is published here only for direct adoptions; new objects attached with isRoot true
      // report through their own Attach call. A parentless container publishes Added twice, the
      // second time keyed by the added item's id, as RemoveItem does for Removed.
      if (true == notifyParent)
      {
        this.Events.Publish(this, this.Id, ItemEvent.Added, item);
        if (null == Parent)
        {
          this.Events.Publish(this, item.Id, ItemEvent.Added, item);
        }
      }

      if (true == notifyChanged && false == changedContainers.Contains(this))
      {
        changedContainers.Add(this);
      }

      return item;
    }

    /// <summary>
    /// With isRoot false the given object itself joins this container. If the id exists, it is
    /// merged into the existing entry, and that entry is returned.
    /// </summary>
    public Item Attach(Item item, Permissions attachSetting)
    {
      var changedContainers = new List<ItemContainer>();
      var result = this.Update(item, attachSetting, changedContainers, false);

      this.NotifyChangedUpBatch(changedContainers);

      return result;
    }

    public bool HasId(string id)
    {
      return this.items.ContainsKey(id);
    }

    /// <summary>
    /// Looks only inside child containers for a template entry, so a template held directly by this
    /// container does not count. root {a {template}} gives true; root {template} gives false.
    /// </summary>
    public bool HasTemplateRecursive()
    {
      foreach (var item in this.Items)
      {
        var child = item as ItemContainer;
        if (null != child)
        {
          if (child.HasId(Constants.Template))
          {
            return true;
          }

          if (child.HasTemplateRecursive())
          {
            return true;
          }
        }
      }

      return false;
    }

    /// <summary>
    /// defaultValue is used only when the id is absent; a stored null value comes back as null.
    /// </summary>
    public object Get(string id, object defaultValue = null)
    {
      Item item = this.GetItem(id);
      if (null == item)
      {
        return defaultValue;
      }

      return item.Value;
    }

    /// <summary>
    /// Null when id is missing or names a leaf.
    /// </summary>
    public XmlDocument Serialize(string rootName, string id, SerializationFilter serializationFilter)
    {
      XmlDocument document = null;
      ItemContainer container = this.GetContainer(id);

      if (null != container)
      {
        document = container.Serialize(rootName, serializationFilter);
      }

      return document;
    }

    /// <summary>
    /// Produces a root element wrapping one Container element, the shape Deserialize(string) reads
    /// through FirstChild.FirstChild. rootName goes into the markup as is, so it must be a valid
    /// element name.
    /// </summary>
    public XmlDocument Serialize(string rootName, SerializationFilter serializationFilter)
    {
      var document = new XmlDocument();
      document.LoadXml(string.Format("<{0} />", rootName));
      this.Serialize(document.DocumentElement, serializationFilter);

      return document;
    }

    /// <summary>
    /// A container with an empty id gets no attributes at all. Child containers recurse in place.
    /// Leaves become Item elements with optional type, attributes and permissions.
    /// </summary>
    public void Serialize(XmlElement node, SerializationFilter serializationFilter)
    {
      var itemNode = node.OwnerDocument.CreateElement("Container");
      if (false == string.IsNullOrEmpty(this.Id))
      {
        itemNode.SetAttribute("id", this.Id);
        if (false == serializationFilter.HasFlag(SerializationFilter.ExcludeAttributes))
        {
          itemNode.SetAttribute("attributes", this.Attributes.ToString());
          itemNode.SetAttribute("permissions", this.Permissions.ToString());
        }
      }

      node.AppendChild(itemNode);
      node = itemNode;

      foreach (var item in this.items.Values)
      {
        var container = item as ItemContainer;
        if (null != container)
        {
          container.Serialize(node, serializationFilter);
          continue;
        }

        itemNode = node.OwnerDocument.CreateElement("Item");
        itemNode.SetAttribute("id", item.Id);

        // ExcludeType drops the type attribute only outside writable containers;
        // InWritableContainer overrides the filter.
        bool writeType = false == serializationFilter.HasFlag(SerializationFilter.ExcludeType);
        if (false == writeType)
        {
          writeType = this.InWritableContainer();
        }

        if (writeType)
        {
          // A type whose full name does not start with System is written as "FullName,
          // AssemblySimpleName" so Type.GetType can find it when loading. The simple name is the
          // text before the first comma of the assembly's name. Other types keep FullName alone.
          if (false == item.Type.FullName.StartsWith("System"))
          {
            itemNode.SetAttribute("type", Assembly.CreateQualifiedName(item.Type.Assembly.ToString().Split(new char[] { ',' })[0], item.Type.FullName));
          }
          else
          {
            itemNode.SetAttribute("type", item.Type.FullName);
          }
        }

        if (false == serializationFilter.HasFlag(SerializationFilter.ExcludeAttributes))
        {
          itemNode.SetAttribute("attributes", item.Attributes.ToString());
          itemNode.SetAttribute("permissions", item.Permissions.ToString());
        }

        // XmlNode values are imported as a deep copy into this document; any other value is
        // written as text from the item's ToString().
        if (typeof(XmlNode) == item.Type)
        {
          itemNode.AppendChild(itemNode.OwnerDocument.ImportNode((item.Value as XmlNode), true));
        }
        else
        {
          itemNode.InnerText = item.ToString();
        }

        node.AppendChild(itemNode);
      }
      }

    public ItemContainer Deserialize(string id, string xml)
    {
      var item = this.GetContainer(id);
      if (null != item)
      {
        var document = new XmlDocument();
        document.XmlResolver = null;
        document.LoadXml(xml);
        // Takes the Container element inside the root of a document produced by Serialize, like
        // Deserialize(xml) below.
        item.Deserialize(document.FirstChild.FirstChild);
      }

      return item;
    }

    public void Deserialize(string xml)
    {
      var document = new XmlDocument();
      document.XmlResolver = null;
      document.LoadXml(xml);

      this.Deserialize(document.FirstChild.FirstChild);
    }

    /// <summary>
    /// Reads this container's own attributes, then walks the element children in order. Container
    /// elements are ensured with AddContainer and filled recursively. Item elements update existing
    /// entries or create new ones. Other node types are skipped.
    /// </summary>
    public void Deserialize(XmlNode node)
    {
      // A root is written without id and keeps its own. Enum.Parse throws on unknown flag names,
      // aborting the load part way.
      this.Id = node.Attributes["id"]?.Value ?? this.Id;
      XmlAttribute attr = node.Attributes["attributes"];
      if (null != attr)
      {
        this.Attributes = (Attributes)Enum.Parse(typeof(Attributes), attr.Value);
      }

      attr = node.Attributes["permissions"];
      if (null != attr)
      {
        this.Permissions = (Permissions)Enum.Parse(typeof(Permissions), attr.Value);
      }

      if (true == node.HasChildNodes)
      {
        var iter = node.GetEnumerator();

        while (true == iter.MoveNext())
        {
          var child = (XmlNode)iter.Current;
          if (XmlNodeType.Element == child.NodeType)
          {
            // AddContainer reuses an existing container with its children, so loading merges
            // rather than replaces.
            if ("Container" == child.Name)
            {
              var container = this.AddContainer(child.Attributes["id"].Value);
              container.Deserialize(child);
            }

            if ("Item" == child.Name)
            {
              // The element text is the value unless the type is XmlNode, where the first child
              // node replaces it; an XmlDocument type still gets the text.
              dynamic value = child.InnerText;
              string itemId = child.Attributes["id"].Value;
              // An existing item keeps its type; only its flags and value are overwritten from the
              // element.
              var item = this.GetItem(itemId);
              Item newItem = null;
              if (null == item)
              {
                // A new item without a type, or with a type Type.GetType cannot resolve, is logged
                // and skipped, and loading goes on with the next element.
                attr = child.Attributes["type"];
                if (null == attr)
                {
                  Log.Instance.Warning("Attempting to deserialize an item ({0}/{1}) with no type", this.Path, itemId);
                  continue;
                }

                Type type;
                if ("#XmlNode" == attr.Value || typeof(XmlNode).FullName == attr.Value)
                {
                  value = child.FirstChild;
                  type = typeof(XmlNode);
                }
                else if ("#XmlDocument" == attr.Value || typeof(XmlDocument).FullName == attr.Value)
                {
                  type = typeof(XmlDocument);
                }
                else
                {
                  type = Type.GetType(attr.Value);
                  if (null == type)
                  {
                    Log.Instance.Warning("Unable to get type ({0})", attr.Value);
                    continue;
                  }
                }

                // Here string, bool, byte, short, ushort, int and uint are atomic; float is not.
                bool atomic = false;
                if ((typeof(string) == type) || 
                  (typeof(bool) == type) || 
                  (typeof(byte) == type) || 
                  (typeof(short) == type) || 
                  (typeof(ushort) == type) || 
                  (typeof(int) == type) || 
                  (typeof(uint) == type))
                {
                  atomic = true;
                }

                // Built without a parent; Attach at the end adopts it under this container and
                // publishes Added.
                item = newItem = new Item(null, itemId, atomic, type, value);
              }

              if (null != item)
              {
                attr = child.Attributes["attributes"];
                if (null != attr)
                {
                  item.Attributes = (Attributes)Enum.Parse(typeof(Attributes), attr.Value);
                }

                attr = child.Attributes["permissions"];
                if (null != attr)
                {
                  item.Permissions = (Permissions)Enum.Parse(typeof(Permissions), attr.Value);
                }

                // The flags are set before Attach, so a new item is added already carrying them.
                if (null == newItem)
                {
                  item.Value = value;
                }
                else
                {
                  this.Attach(newItem, Permissions.Add);
                }
              }
            }
          }
        }
      }
    }
  }
}
