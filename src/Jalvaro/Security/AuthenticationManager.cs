using System;
using System.Collections.Concurrent;

namespace Jalvaro.Security
{
	/// <summary>
	/// Provides authentication management services.
	/// </summary>
	public class AuthenticationManager : IAuthenticationManager
	{
		/// <summary>
		/// Gets the singleton <see cref="IAuthenticationManager"/> instance.
		/// </summary>
		public static readonly IAuthenticationManager Instance=new AuthenticationManager();

		/// <summary>
		/// A list of authentication providers.
		/// </summary>
		public enum Providers
		{
			/// <summary>
			/// Jalvaro authentication provider.
			/// </summary>
			Jalvaro,
			/// <summary>
			/// Facebook authentication provider.
			/// </summary>
			Facebook,
			/// <summary>
			/// Google authentication provider.
			/// </summary>
			Google,
			/// <summary>
			/// LinkedIn authentication provider.
			/// </summary>
			LinkedIn,
			/// <summary>
			/// Active Directory authentication provider.
			/// </summary>
			ActiveDirectory
		}

		/// <summary>
		/// Providers keyed by instance name. This is filled only by instance notifications, so
		/// Verify returns false until Initialize has run and a provider has come online.
		/// </summary>
		static ConcurrentDictionary<string,IAuthenticationProvider>	_providers=new ConcurrentDictionary<string,IAuthenticationProvider>();

		/// <summary>
		/// Initializes this instance.
		/// </summary>
		public static void Initialize()
		{
			// Providers registered before this call are replayed to it when it subscribes.
			InstanceNotify.Instance.Events.Subscribe(null, typeof(IAuthenticationProvider), OnInstanceNotify);
		}

		static bool OnInstanceNotify(object sender, Type serviceType, InstanceNotifyEvent e, IInstanceInfo v)
		{
			IAuthenticationProvider provider=(IAuthenticationProvider)v.Instance;
			switch(e)
			{
				case InstanceNotifyEvent.Online:
					// A provider coming online under an existing name replaces the one registered
					// before.
					_providers.AddOrUpdate(v.Name, provider, (key,oldValue)=>
					{
						return provider;
					});
				break;

				case InstanceNotifyEvent.Offline:
					// Removal goes by name and drops whatever provider holds that name. All other
					// events are ignored.
					_providers.TryRemove(v.Name, out provider);
				break;

				default:
				break;
			}
			return true;
		}

		/// <summary>
		/// Verifies the specified user name and password resolving in the specified provider.
		/// </summary>
		/// <param name="userName">Name of the user.</param>
		/// <param name="password">The password.</param>
		/// <param name="providerId">The provider identifier.</param>
		/// <returns>
		/// True if authentication is successful; false otherwise.
		/// </returns>
		public bool Verify(string userName, string password, string providerId)
		{
			bool result=false;
			IAuthenticationProvider provider;
			// An unknown provider id and a provider that throws both yield false. A null id makes
			// the dictionary throw ArgumentNullException.
			if(_providers.TryGetValue(providerId, out provider))
			{
				try
				{
					result=provider.Verify(userName, password);
				}
				catch(Exception)
				{
				}
			}
			return result;
		}
	}
}
