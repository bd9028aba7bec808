/*
 * Marks a class as a component with a name, category, description and startup type, once per
 * class, set either through the four-argument constructor or through named properties with the
 * empty one.
 */
using System;

namespace Jalvaro
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class ComponentAttribute : Attribute
    {
        public string Name { get; set; }

        public string Category { get; set; }

        public string Description { get; set; }

        public StartupType StartupType { get; set; }

        public ComponentAttribute()
        {
        }

        public ComponentAttribute(string name, string category, string description, StartupType startupType)
        {
            Name = name;
            Category = category;
            Description = description;
            StartupType = startupType;
        }
    }
}
