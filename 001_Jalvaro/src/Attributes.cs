using System;

namespace Jalvaro
{
    /// <summary>
    /// Applied to an assembly, possibly several times, to describe each component it carries and
    /// how it starts.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true, Inherited = false)]
    public class ComponentAttribute : Attribute
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string Author { get; set; }
        public string Version { get; set; }
        public string Reference { get; set; }
        public string License { get; set; }
        public string Category { get; set; }
        public string PackageName { get; set; }
        public string PackageServiceName { get; set; }
        public bool IsPackageDependent { get; set; }
        public bool IsServiceDependent { get; set; }
        public bool IsInstallable { get; set; }
        public bool IsPortRequired { get; set; }
        public StartupType StartupType { get; set; }
    }

    /// <summary>
    /// Marks a class as a described item; the Id and DefaultValue are required by the only
    /// constructor.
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
