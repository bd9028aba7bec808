using System;
using System.IO;

namespace Jalvaro
{
    /// <summary>
    /// Base component info supporting type generic components.
    /// </summary>
    /// <typeparam name="TComponentAttribute">Generic component attribute.</typeparam>
    /// <typeparam name="TComponent">Type of generic component.</typeparam>
    public class ComponentInfoBase<TComponentAttribute, TComponent>
    {
        /// <summary>
        /// Version and last write time of assembly this component was built.
        /// </summary>
        private Version assemblyVersion;
        /// <summary>
        /// MinValue marks "not yet read"; the file time is read once and cached.
        /// </summary>
        private DateTime lastWriteTimeUtc = DateTime.MinValue;

        /// <summary>
        /// Component instance.
        /// </summary>
        public TComponent Component { get; internal set; }

        /// <summary>
        /// Component attribute definition.
        /// </summary>
        public TComponentAttribute Attribute { get; internal set; }

        /// <summary>
        /// Component type.
        /// </summary>
        public Type Type { get; internal set; }

        /// <summary>
        /// Local path to assembly.
        /// </summary>
        public string AssemblyPath { get; internal set; }

        /// <summary>
        /// File version of the assembly.
        /// </summary>
        public Version Version
        {
            get
            {
                if (null == assemblyVersion)
                {
                    // Read once and cached; throws if AssemblyPath is null, and later changes to
                    // the file are not seen.
                    var ver = System.Diagnostics.FileVersionInfo.GetVersionInfo(AssemblyPath);
                    assemblyVersion = new Version(ver.FileMajorPart, ver.FileMinorPart, ver.FileBuildPart, ver.FilePrivatePart);
                }
               
                return assemblyVersion;
            }
        }

        /// <summary>
        /// Returns the last UTC time the assembly was written to disk.
        /// </summary>
        public DateTime LastWriteTimeUtc
        {
            get
            {
                if (DateTime.MinValue == lastWriteTimeUtc)
                {
                    lastWriteTimeUtc = (new FileInfo(AssemblyPath)).LastWriteTimeUtc;
                }

                return lastWriteTimeUtc;
            }
        }

        /// <summary>
        /// True if component was manually registered.
        /// </summary>
        public bool IsManual { get; internal set; }

        /// <summary>
        /// Constructs a new object of this type.
        /// </summary>
        public ComponentInfoBase()
        {
            // TComponentAttribute must have a public parameterless constructor, or this throws.
            Attribute = (TComponentAttribute)Activator.CreateInstance(typeof(TComponentAttribute));
            IsManual = false;
        }
    }
}
