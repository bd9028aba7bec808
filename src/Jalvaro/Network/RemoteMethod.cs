using System;
using System.Linq;
using System.Collections.Concurrent;
using System.Runtime.Serialization;

namespace Jalvaro.Network
{
	/// <summary>
	/// A remote method.
	/// </summary>
	[DataContract(Namespace="")]
	public class RemoteMethod
	{
		/// <summary>
		/// Public enum types keyed by simple name. When two assemblies define the same name, the
		/// one scanned first wins.
		/// </summary>
		static ConcurrentDictionary<string,Type>	Methods=new ConcurrentDictionary<string,Type>();
		/// <summary>
		/// Counts cache rebuilds for the life of the process. After 100 misses, a name that is not
		/// already cached stays unresolved.
		/// </summary>
		static UInt16										MethodsRetries=0;

		Enum		_method;
		string		_category;
		byte		_id;
		UInt16		_version;

		/// <summary>
		/// Gets the method category name.
		/// </summary>
		/// <value>
		/// The category name.
		/// </value>
		[DataMember(IsRequired=true)]
		public string Category
		{
			get{return _category;}
			private set{_category=value;}
		}

		/// <summary>
		/// Gets the method identifier.
		/// </summary>
		/// <value>
		/// The identifier.
		/// </value>
		[DataMember(IsRequired=true)]
		public byte Id
		{
			get{return _id;}
			private set{_id=value;}
		}

		/// <summary>
		/// Gets the method version.
		/// </summary>
		/// <value>
		/// The version.
		/// </value>
		[DataMember(IsRequired=true)]
		public UInt16 Version { get{ return _version;} set{_version=value;} }

		/// <summary>
		/// Gets the method.
		/// </summary>
		/// <value>
		/// The method.
		/// </value>
		public Enum Method
		{
			get
			{
				// Resolved lazily from Category and Id. Any failure is swallowed and leaves null,
				// so the next read tries again.
				if(_method==null)
				{
					try
					{
						Type t=GetType(Category);
						if(null!=t)
						{
							object o=Activator.CreateInstance(t.Assembly.FullName, t.FullName).Unwrap();
							// Id is mapped back onto the enum, so Id 3 yields the member whose
							// value is 3.
							_method=(Enum)Enum.ToObject(o.GetType(), Id);
						}
					}
					catch(Exception)
					{
					}
				}
				return _method;
			}
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="RemoteMethod"/> class.
		/// </summary>
		/// <param name="category">The category.</param>
		/// <param name="id">The identifier.</param>
		public RemoteMethod(string category, byte id) : base()
		{
			Category			= category;
			Id					= id;
			Version				= 1;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="RemoteMethod"/> class.
		/// </summary>
		/// <param name="method">The method.</param>
		public RemoteMethod(Enum method) : base()
		{
			Category			= method.GetType().Name;
			// Throws OverflowException for members whose value lies outside 0 to 255, since Id is
			// a byte.
			Id					= Convert.ToByte(method);
			Version				= 1;
		}		

		static Type GetType(string type)
		{
			Type t=null;
			// One lock for lookups and rebuilds, so no lookup meets the cache while it is rebuilt.
			lock(Methods)
			{
				if(!Methods.TryGetValue(type, out t) && MethodsRetries<100)
				{
					MethodsRetries++;
					UpdateMethods();
					Methods.TryGetValue(type, out t);
				}
			}
			return t;
		}

		static void UpdateMethods()
		{
			// The cache is emptied and rebuilt from the assemblies loaded right now, so enums in
			// assemblies loaded later are found on a later miss.
			Methods.Clear();
			var assemblies=AppDomain.CurrentDomain.GetAssemblies();
			foreach(var assembly in assemblies)
			{

				try
				{
					// Assemblies whose types cannot be loaded are skipped rather than stopping the
					// scan.
					var enums=assembly.GetTypes().Where(x=>x.IsEnum && x.IsPublic);

					foreach(var t in enums)
					{
						if(!Methods.ContainsKey(t.Name))
						{
							Methods.TryAdd(t.Name, t);
						}
					}
				}
				catch(Exception)
				{
				}
			}
		}
	}

	/// <summary>
	/// A remote method request.
	/// </summary>
	[DataContract(Namespace="")]
	public class Request : RemoteMethod
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="Request"/> class.
		/// </summary>
		/// <param name="method">The method.</param>
		public Request(Enum method) : base(method)
		{
		}
	}

	/// <summary>
	/// A remote method response.
	/// </summary>
	[DataContract(Namespace="")]
	public class Response : RemoteMethod
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="Response"/> class.
		/// </summary>
		/// <param name="method">The method.</param>
		public Response(Enum method) : base(method)
		{
		}
	}
}
