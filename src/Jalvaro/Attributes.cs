/*
 * Declares a class attribute that describes an item: the id and default value come through the
 * constructor, and the flags and texts are optional named properties.
 */
using System;

namespace Jalvaro
{
    /// <summary>
    /// At most one per class, and subclasses do not inherit it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public class ItemDescription : Attribute
    {
        public string Id { get; set; }
        public object DefaultValue { get; set; }
        public bool IsOptional { get; set; }
        public bool IsReadOnly { get; set; }
        public bool IsHidden { get; set; }
        public string Description { get; set; }
        public string UserFriendlyName { get; set; }

        public ItemDescription(string id, object defaultValue)
        {
            Id = id;
            DefaultValue = defaultValue;
        }
    }
}
