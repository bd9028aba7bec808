using System;
using System.Reflection;
using System.Security.Policy;
using System.Security.Permissions;

namespace Jalvaro.Security
{
    /// <summary>
    /// Provides strong name comparisons between assemblies.
    /// </summary>
	public static class Sign
	{
		/// <summary>
		/// Key of the assembly that contains this class, computed once.
		/// </summary>
		static StrongName ExecutingStrongName { get; }=Sign.GetStrongName(Assembly.GetExecutingAssembly());

		/// <summary>
		/// Determines whether the specified strong name matches this process.
		/// </summary>
		/// <param name="assembly">The assembly to compare with the process.</param>
		public static bool IsMatch(Assembly assembly, Assembly assembly2=null)
		{
			StrongName strongName=Sign.GetStrongName(assembly);
			StrongName strongName2=null!=assembly2 ? GetStrongName(assembly2) : ExecutingStrongName;
			// When assembly2 is null, the comparison is against the key of this library. Two
			// unsigned assemblies match; a signed and an unsigned one never do.
			if (null == strongName && null == strongName2)
				return true;

			if (null == strongName || null == strongName2)
				return false;

			// Only the public keys are compared, so names and versions may differ.
			return strongName.PublicKey.Equals(strongName2.PublicKey);
		}

		/// <summary>
		/// Gets the Strong Name for the specified assembly.
		/// </summary>
		/// <param name="assembly">The assembly.</param>
		public static StrongName GetStrongName(Assembly assembly)
		{
			// Any failure, including a null assembly, yields null, the same as an unsigned
			// assembly.
			try
			{
				AssemblyName assemblyName=assembly.GetName();
				byte[] key=assemblyName.GetPublicKey();

				if(key != null && key.Length > 0)
				{
					var p=new StrongNamePublicKeyBlob(key);
					return new StrongName(p, assemblyName.Name, assemblyName.Version);
				}
			}
			catch
			{
			}
			return null;
		}
	}
}
