using Jalvaro.Network.Interface;
using Jalvaro.Security;
using System;
using System.Collections.Generic;
using System.IdentityModel.Selectors;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Security;
using System.Text;
using System.Threading;
using System.Timers;

namespace Jalvaro.Network
{
	/// <summary>Allows creation of a connectable WCF client</summary>
	/// @param TChannel The ChannelFactory that will be created through this instance
	/// @param T The class to track active connections with
	/// @remarks Automatically sends keep alive messages to WCF servers that inherit from Jalvaro.Network.Interface.IBaseService
	public abstract class WCFClient<T, TChannel> : IDisposable, IClient where TChannel : class
	{
		/// <summary>
		/// Kept after Connect so the reconnect timer can log in again; Connect blanks it together
		/// with Username when AutoReconnect is off.
		/// </summary>
		protected string m_Password;
		protected TChannel m_Service;
		/// <summary>
		/// Set before the first connect attempt and cleared by Logout; OnClosed,
		/// BeginReconnectTimer and ConnectionStatus read it to decide whether to keep trying.
		/// </summary>
		protected bool IsLoggedIn;
		protected string m_EndpointConfigurationName;
		protected string m_InstanceName;
		protected string m_ConnectionName;
		protected AutoReconnectSettings m_AutoReconnectSettings;
		protected RequestManager m_RequestManager;

		/// <summary>The Timer used for auto reconnecting</summary>
		private System.Timers.Timer m_pReconnectTimer;
		private IAsyncResult m_CloseAsyncResult;
		/// <summary>
		/// m_bOpen pairs OnOpened with OnClosed so a channel that raises both Closing and Faulted
		/// reports the disconnect only once.
		/// </summary>
		private bool m_bOpen, m_bFirstTimeConnecting;
		/// <summary>
		/// Guards m_pReconnectTimer, which Logout and the timer callback both clear on different
		/// threads.
		/// </summary>
		private object m_ConnectMutex;
		private NamedTimer m_KeepAliveTimer;
		private Request m_KeepAliveRequest;
		private string m_Address;
		private string m_Username;

		public virtual void Login(string server, string username, string password)
		{
			// Logging out first resets any previous session, so calling Login twice does not leave
			// two reconnect timers running.
			Logout();
			Address = server;
			Username = username;
			m_Password = password;
			IsLoggedIn = true;
			m_bFirstTimeConnecting = true;
			// The first connect happens on the timer thread, so Login returns before the channel
			// is open.
			BeginReconnectTimer();
			OnLoggedIn();
		}

		public virtual void Logout()
		{
			if (IsLoggedIn)
			{
				// Cleared before the lock so that a reconnect tick already running sees the client
				// as logged out.
				IsLoggedIn = false;
				bool _lockTaken = false;
				try
				{
					Monitor.Enter(m_ConnectMutex, ref _lockTaken);
					if (m_pReconnectTimer != null)
					{
						m_pReconnectTimer.Elapsed -= pReconnectTimer_Elapsed;
						m_pReconnectTimer.Stop();
						m_pReconnectTimer = null;
					}
				}
				finally
				{
					if (_lockTaken) Monitor.Exit(m_ConnectMutex);
				}
				// Disconnect runs outside the lock because it can raise Closing or Faulted, and
				// OnClosed may try to restart the timer.
				Disconnect();
				CleanupInstance();
				OnLoggedOut();
			}
		}

		/// <summary>
		/// Log's failed authentication requests and invokes the LoginFailed public events
		/// </summary>
		/// <param name="username">username used in the failed authentication attempt</param>
		/// <param name="socketaddress">WCF endpoint the request was routed to</param>
		/// <param name="ex">Exception as a result of the authentication</param>
		private void TriggerLoginFailed(string username, Uri socketaddress, Exception ex)
		{
			Log.Instance.Info("Authentication request for user \'{0}\' failed on server {1}", username, socketaddress.ToString());
			LoginFailed eventer = m_LoginFailed;
			try
			{
				if (eventer != null)
				{
					eventer(this, username, socketaddress.ToString(), ex);
				}
			}
			catch (Exception e)
			{
				Log.Instance.Error(e, typeof(T).Name);
			}
		}

		/// <summary>Raises the LoggedIn public event</summary>
		protected virtual void OnLoggedIn()
		{
			try
			{
				LoggedIn eventer = m_LoggedIn;
				if (eventer != null)
				{
					eventer(this);
				}
			}
			catch (Exception e)
			{
				Log.Instance.Error(e, typeof(T).Name);
			}
		}

		/// <summary>Raises the LoggedOut public event</summary>
		protected virtual void OnLoggedOut()
		{
			try
			{
				LoggedOut eventer = m_LoggedOut;
				if (eventer != null)
				{
					eventer(this);
				}
			}
			catch (Exception e)
			{
				Log.Instance.Error(e, typeof(T).Name);
			}
		}

		/// <summary>
		/// Raises the Connected public event
		/// </summary>
		protected virtual void OnConnected()
		{
			// Keep-alive pings go only to contracts deriving from IBaseService, because Request
			// casts m_Service to that interface. The ping fires every 20000 ms, which is 20 s.
			if (m_Service is Jalvaro.Network.Interface.IBaseService)
			{
				m_KeepAliveTimer = TimerManager.Create("KeepAliveTimer", 20000d, OnKeepAliveTimer);
			}
			StringBuilder logMessage = new StringBuilder(string.Format("Connected to \'{0}\' Endpoint", typeof(T).Name));
			if (!string.IsNullOrEmpty(m_InstanceName))
			{
				logMessage.AppendFormat(" ({0})", m_InstanceName);
			}
			if (!string.IsNullOrEmpty(m_ConnectionName))
			{
				logMessage.AppendFormat(" ({0})", m_ConnectionName);
			}
			logMessage.AppendFormat(" on server {0}", Address);
			Log.Instance.Info(logMessage.ToString());
			try
			{
				Connected eventer = m_Connected;
				if (eventer != null)
				{
					eventer(this);
				}
			}
			catch (Exception e)
			{
				Log.Instance.Error(e, typeof(T).Name);
			}
		}

		/// <summary>
		/// Raises the Disconnected public event
		/// </summary>
		protected virtual void OnDisconnected()
		{
			// Stops the keep-alive timer and drops pending requests before the Disconnected event
			// is raised.
			CleanupInstance();
			StringBuilder logMessage = new StringBuilder(string.Format("Disconnected from \'{0}\' Endpoint", typeof(T).Name));
			if (!string.IsNullOrEmpty(m_InstanceName))
			{
				logMessage.AppendFormat(" ({0})", m_InstanceName);
			}
			if (!string.IsNullOrEmpty(m_ConnectionName))
			{
				logMessage.AppendFormat(" ({0})", m_ConnectionName);
			}
			logMessage.AppendFormat(" on server {0}", Address);
			Log.Instance.Info(logMessage.ToString());
			try
			{
				Disconnected eventer = m_Disconnected;
				if (eventer != null)
				{
					eventer(this);
				}
			}
			catch (Exception e)
			{
				Log.Instance.Error(e, typeof(T).Name);
			}
		}

		protected virtual void OnConnecting()
		{
			StringBuilder logMessage = new StringBuilder(string.Format("Connecting to \'{0}\' Endpoint", typeof(T).Name));
			if (!string.IsNullOrEmpty(m_InstanceName))
			{
				logMessage.AppendFormat(" ({0})", m_InstanceName);
			}
			if (!string.IsNullOrEmpty(m_ConnectionName))
			{
				logMessage.AppendFormat(" ({0})", m_ConnectionName);
			}
			logMessage.AppendFormat(" on server {0}", Address);
			Log.Instance.Info(logMessage.ToString());
			try
			{
				Connecting eventer = m_Connecting;
				if (eventer != null)
				{
					eventer(this);
				}
			}
			catch (Exception e)
			{
				Log.Instance.Error(e, typeof(T).Name);
			}
		}

		/// <summary>
		/// Sends a Request to the server.
		/// </summary>
		/// <param name="method">The method to be passed into the Request.</param>
		/// <param name="data">The data to be passed into the Request.</param>
		/// <param name="asyncTracking">The async tracking.</param>
		protected void Request(Enum method, object data, AsyncTracking asyncTracking)
		{
			this.Request(new Request(method), data, asyncTracking);
		}

		/// <summary>
		/// Sends a Request to the server.
		/// </summary>
		/// <param name="request">The request.</param>
		/// <param name="data">The data.</param>
		/// <param name="asyncTracking">The async tracking.</param>
		protected void Request(Request request, object data, AsyncTracking asyncTracking)
		{
			/// Tag the new request with a request id if a callback was passed in
			RequestId requestId = null;
			// Only tracked requests get an id; keep-alive and other fire-and-forget requests carry
			// no RequestId header.
			if (asyncTracking != null)
			{
				requestId = new RequestId();

				/// Hold the callback in reserve until the response comes back
				m_RequestManager.Add(requestId, asyncTracking.Result);
			}

			/// Send the request to the server
			Message requestMessage = Message.CreateMessage(MessageVersion.Default, "Request", data);
			// The Request object travels as a header with an empty namespace, so the server must
			// read it under the same name.
			requestMessage.Headers.Add(MessageHeader.CreateHeader("Request", "", request));
			if (null != requestId)
			{
				requestMessage.Headers.Add(MessageHeader.CreateHeader("RequestId", "", requestId));
			}

			/// Invoke the service
			if (m_Service != null)
			{
				((IBaseService)m_Service).Request(requestMessage);
				// When m_Service is null the message is built and then dropped without being sent,
				// and its callback stays registered until CleanupInstance clears the manager.
				requestMessage.Close();
			}
		}

		/// <summary>Raised on each keep alive timer tick</summary>
		protected virtual void OnKeepAliveTimer(object sender, ElapsedEventArgs args)
		{
			try
			{
				Request(m_KeepAliveRequest, null, null);
			}
			catch (Exception e)
			{
				Log.Instance.Error(e, typeof(T).Name);
			}
		}

		/// <summary>
		/// Changes the endpoint address with the given server hostname
		/// </summary>
		/// <typeparam name="TService">The type of service contract inferred from the channel factory</typeparam>
		/// <param name="channelFactory">The channel factory</param>
		/// <param name="identityName">The certificate name, if using server authentification</param>
		/// <returns>The updated connection URI</returns>
		protected virtual Uri InitializeChannelFactory<TService>(ChannelFactory<TService> channelFactory, string identityName)
		{
			Uri connectionUri;
			EndpointIdentity identity = channelFactory.Endpoint.Address.Identity;
			AddressHeaderCollection headers = channelFactory.Endpoint.Address.Headers;
			// The configured endpoint is expected to point at localhost; that text is replaced by
			// Address.
			string replacevalue = "localhost";
			string endpointAddress = channelFactory.Endpoint.Address.ToString();
			string host = Address;
			// An Address with its own scheme replaces the endpoint's scheme too, and one with its
			// own port replaces the endpoint's port too.
			if (Address.Contains("://"))
			{
				replacevalue = endpointAddress.Substring(0, endpointAddress.IndexOf("://") + 3) + replacevalue;
				host = Address.Substring(Address.IndexOf("://") + 3);
			}
			if (host.Contains(":"))
			{
				System.Text.RegularExpressions.Match match = System.Text.RegularExpressions.Regex.Match(endpointAddress, System.Text.RegularExpressions.Regex.Escape(replacevalue) + @":[0-9]*");
				if (match.Success)
				{
					replacevalue = match.Groups[0].Value;
				}
			}
			if (!string.IsNullOrEmpty(identityName))
			{
				identity = new DnsEndpointIdentity(identityName);
			}
			else if (identity == null)
			{
				// An empty SPN identity is used when neither the config nor the caller supplies
				// one.
				identity = new SpnEndpointIdentity("");
			}

			connectionUri = new Uri(endpointAddress.Replace(replacevalue, Address));
			channelFactory.Endpoint.Address = new EndpointAddress(connectionUri, identity, headers);

			return connectionUri;
		}

		private void AssignEvents()
		{
			ICommunicationObject communicationObj = m_Service as ICommunicationObject;

			communicationObj.Opened += OnOpened;
			// Closing and Faulted share one handler; m_bOpen keeps the disconnect from being
			// handled twice.
			communicationObj.Closing += OnClosed;
			communicationObj.Faulted += OnClosed;
		}

		private void UnassignEvents()
		{
			ICommunicationObject communicationObj = m_Service as ICommunicationObject;

			// CleanupInstance calls this only while m_Service is still set; the null check keeps a
			// direct call after cleanup from failing.
			if (m_Service != null)
			{
				communicationObj.Opened -= OnOpened;
				communicationObj.Closing -= OnClosed;
				communicationObj.Faulted -= OnClosed;
			}
		}

		/// <summary>Creates a WCF Client by the endpoint name from the configuration file.</summary>
		protected virtual void Connect()
		{
			/// Cleanup anything in the current instance
			Disconnect();
			// Waits for any asynchronous close started by Disconnect, so the old channel has
			// finished closing before a new one opens to the same endpoint.
			CleanupInstance();
			if (m_CloseAsyncResult != null)
			{
				m_CloseAsyncResult.AsyncWaitHandle.WaitOne();
				m_CloseAsyncResult = null;
			}
			/// Create a channel instance
			DuplexChannelFactory<TChannel> channelFactory = null;
			string contractName = typeof(TChannel).Name;
			// Endpoint names drop a leading 'I' from the contract type. For example, IFooService
			// becomes "TCP_FooService", then "TCP_FooService_inst" when the instance name is
			// "inst".
			if ('I' == contractName[0]) contractName = contractName.Remove(0, 1);
			string endpointName = string.Format("TCP_{0}", contractName);
			if (!string.IsNullOrEmpty(m_InstanceName))
			{
				endpointName += "_" + m_InstanceName;
			}
			Uri endpointAddress = null;
			bool useUsernameAuth = false;
			string identityName = "";
			Exception firstException = null;

			// Runs at most twice. Without a certificate, a failed Windows-auth open retries once
			// with username/password; a second failure is either reported or rethrown.
			while (true)
			{
				// AuthenticationCert is static, so setting it switches every WCFClient in the
				// process to certificate authentication.
				if (AuthenticationCert != null)
				{
					NetTcpBinding binding = new NetTcpBinding(SecurityMode.Transport);
					binding.Security.Transport.ClientCredentialType = TcpClientCredentialType.Certificate;

					channelFactory = new DuplexChannelFactory<TChannel>(new InstanceContext(this), binding,
							string.Format("{0}_Certificate", endpointName));

					channelFactory.Credentials.ServiceCertificate.Authentication.CertificateValidationMode = X509CertificateValidationMode.Custom;
					channelFactory.Credentials.ServiceCertificate.Authentication.CustomCertificateValidator = new JalvaroX509CertificateValidator(AuthenticationCert, "Request");
					channelFactory.Credentials.ClientCertificate.Certificate = AuthenticationCert;

					// This literal is used as the DNS identity that the server certificate must
					// match.
					identityName = "SERVER_CERTIFICATE_IDENTITY";
				}
				else if (useUsernameAuth)
				{
					channelFactory = new DuplexChannelFactory<TChannel>(new InstanceContext(this), WCFBindings.CreatedJalvaroAuth(),
				 	string.Format("{0}_UsernamePassword_TLS1", endpointName));

					channelFactory.Credentials.ServiceCertificate.Authentication.CertificateValidationMode = X509CertificateValidationMode.ChainTrust;
					channelFactory.Credentials.UserName.UserName = Username;
					channelFactory.Credentials.UserName.Password = m_Password;
					identityName = m_InstanceName;
				}
				else
				{
					channelFactory = new DuplexChannelFactory<TChannel>(new InstanceContext(this), WCFBindings.CreateWindowsAuth(),
				 	string.Format("{0}_Windows_Negotiate", endpointName));

					string[] windowsCredentials = Username.Split('\\');
					if (windowsCredentials.Length == 1)
					{
						channelFactory.Credentials.Windows.ClientCredential.UserName = Username;
					}
					else
					{
						channelFactory.Credentials.Windows.ClientCredential.Domain = windowsCredentials[0];
						channelFactory.Credentials.Windows.ClientCredential.UserName = windowsCredentials[1];
					}
					channelFactory.Credentials.Windows.ClientCredential.Password = m_Password;
				}

				endpointAddress = InitializeChannelFactory<TChannel>(channelFactory, identityName);
				m_Service = channelFactory.CreateChannel();
				AssignEvents();
				
				ICommunicationObject channel = m_Service as ICommunicationObject;
				/// Connect to the server
				try
				{
					channel.Open();
				}
				catch (Exception e)
				{
					if (AuthenticationCert != null)
					{
						firstException = e;
					}
					/// The server tried to establish an unsecure connection, re-establish the endpoint using 
					/// username authentication
					else if (!useUsernameAuth)
					{
						useUsernameAuth = true;
						firstException = e;
						UnassignEvents();
						continue;
					}
					// A SecurityNegotiationException from the first (Windows) attempt takes
					// priority over the username-attempt error. Security failures raise
					// LoginFailed and return without an open channel; any other failure rethrows
					// to the reconnect timer.
					if (e is MessageSecurityException ||
						firstException is SecurityNegotiationException)
					{
						if (firstException is SecurityNegotiationException)
						{
							e = firstException;
						}
						TriggerLoginFailed(Username, endpointAddress, e);
						break;
					}
					else
					{
						// The rethrow uses the first-attempt exception, so the timer's retry
						// decision is based on the Windows-auth error type.
						throw firstException;
					}
				}
				break;
			}

			if (!m_AutoReconnectSettings.AutoReconnect)
			{
				// Without auto reconnect the credentials are not needed again, so they are cleared
				// from memory right after the attempt.
				Username = m_Password = string.Empty;
			}
		}

		/// <summary>Abandon or close the WCF Client channel.</summary>
		protected virtual void Disconnect()
		{
			ICommunicationObject connection = m_Service as ICommunicationObject;
			if (connection != null)
			{
				CommunicationState state = connection.State;
				// An open channel is closed gracefully; every other state is aborted.
				bool abortChannel = (state == CommunicationState.Opened) ? false : true;

				if (!abortChannel && (connection.State == CommunicationState.Opened))
				{
					try
					{
						/// Close the connection
						m_CloseAsyncResult = connection.BeginClose(null, null);
					}
					catch (Exception)
					{
						abortChannel = true;
					}
				}
				if (abortChannel)
				{
					try
					{
						connection.Abort();
					}
					catch (Exception e)
					{
						Log.Instance.Error(e, typeof(T).Name);
					}
				}
			}
		}

		/// <summary>
		/// Triggered on a channel opened.
		/// </summary>
		protected virtual void OnOpened(object sender, EventArgs e)
		{
			m_bOpen = true;
			// Re-arms first-failure logging for the next outage, so one warning is logged per
			// disconnect.
			m_bFirstTimeConnecting = true;

			string name = m_ConnectionName + "://" + Address;
			// InstanceNotify stores one entry per connection-name and address pair. Only the first
			// instance registered under that key raises Connected and starts keep-alive.
			if (InstanceNotify.Instance.Get<T>(name) == null)
			{
				OnConnected();
				InstanceNotify.Instance.Add<T>(this, name);
			}
		}

		/// <summary>
		/// Triggered on a channel fault.
		/// </summary>
		protected virtual void OnClosed(object sender, EventArgs e)
		{
			if (m_bOpen)
			{
				m_bOpen = false;
				OnDisconnected();
				/// Remove the established connection
				string name = m_ConnectionName + "://" + Address;
				InstanceNotify.Instance.Remove<T>(name);
				if (IsLoggedIn &&
					m_AutoReconnectSettings.AutoReconnect)
				{
					/// Attempt to automatically reconnect
					BeginReconnectTimer();
				}
			}
		}

		/// <summary>
		/// Starts the timer that attempts to connect to the server.
		/// </summary>
		private void BeginReconnectTimer()
		{
			if (IsLoggedIn)
			{
				// Each new outage starts a fresh attempt budget.
				m_AutoReconnectSettings.Attempts = 0;   /// Setup the reconnect attempts back to zero
				// An existing timer is already handling reconnection; a second one would run
				// parallel Connect calls.
				if (m_pReconnectTimer == null)
				{
					OnConnecting();
					m_pReconnectTimer = new System.Timers.Timer();
					m_pReconnectTimer.AutoReset = false;
					m_pReconnectTimer.Elapsed += new ElapsedEventHandler(pReconnectTimer_Elapsed);
					// Fires after 1 ms for an immediate first attempt; later attempts use the
					// configured Interval.
					m_pReconnectTimer.Interval = 1;
					m_pReconnectTimer.Start();
				}
			}
		}

		/// <summary>
		/// On timer tick, attempt to connect if the client is not connected.
		/// </summary>
		private void pReconnectTimer_Elapsed(object sender, ElapsedEventArgs args)
		{
			bool attemptReconnect = false;
			Exception innerException = null;
			bool connectionOpen = false;

			ICommunicationObject connection = m_Service as ICommunicationObject;
			if (connection != null)
			{
				connectionOpen = connection.State == CommunicationState.Opened;
			}

			if (!connectionOpen)
			{
				// Connect is tried at least once even without auto reconnect, because Attempts is
				// 0 on the first tick.
				if (m_AutoReconnectSettings.Attempts == 0 ||
					m_AutoReconnectSettings.AutoReconnect)
				{
					try
					{
						/// Reconnect to the server
						Connect();
					}
					catch (Exception e)
					{
						innerException = e;

						/// If enabled, attempt to reconnect if a socket error is thrown
						if (m_AutoReconnectSettings.AutoReconnect)
						{
							if (innerException is EndpointNotFoundException ||
								innerException is ServerTooBusyException ||
								innerException is TimeoutException)
							{
								attemptReconnect = true;
							}
							// Kept for a SocketException that reaches here directly; WCF-wrapped
							// socket errors are caught by the checks above instead.
							if (innerException is System.Net.Sockets.SocketException)
							{
								System.Net.Sockets.SocketException socketError = innerException as System.Net.Sockets.SocketException;
								if (socketError.SocketErrorCode == System.Net.Sockets.SocketError.TryAgain ||
									socketError.SocketErrorCode == System.Net.Sockets.SocketError.ConnectionRefused ||
									socketError.SocketErrorCode == System.Net.Sockets.SocketError.TimedOut)
								{
									attemptReconnect = true;
								}
							}
						}

						/// Log the exception if it is our first attempt
						if (m_bFirstTimeConnecting)
						{
							// Transient errors are logged only on the first attempt, so a long
							// retry run does not fill the log.
							if (!attemptReconnect ||
								m_AutoReconnectSettings.Attempts == 0)
							{
								Log.Instance.Warning("{0} at \'{1}\' :{2}", typeof(T).Name, Address, innerException.Message);
							}
							m_bFirstTimeConnecting = false;
						}
					}
				}
			}

			/// We are only allowing the client to attempt to reconnect if attempts have not attained the
			/// maximum threshold.
			bool _lockTaken = false;
			try
			{
				Monitor.Enter(m_ConnectMutex, ref _lockTaken);
				// Null here means Logout ran during this tick; the timer must not be restarted.
				if (m_pReconnectTimer != null)
				{
					if (attemptReconnect)
					{
						m_AutoReconnectSettings.Attempts++;
						// With MaxAttempts 0 retries never stop. With MaxAttempts 3, Attempts 1 to
						// 3 retry and the fourth failure gives up.
						if (m_AutoReconnectSettings.MaxAttempts == 0 ||
							m_AutoReconnectSettings.Attempts < m_AutoReconnectSettings.MaxAttempts + 1)
						{
							if (1 == m_AutoReconnectSettings.Attempts)
							{
								Log.Instance.Info("Attempting to reconnect to {0} at \'{1}\'", typeof(T).Name, Address);
							}
							m_pReconnectTimer.Interval = m_AutoReconnectSettings.Interval;
							// AutoReset is false, so each retry re-enables the timer once.
							m_pReconnectTimer.Enabled = true;
						}
						else
						{
							Log.Instance.Error("Connection to the Server has failed after {0} attempt(s) to reconnect to {1} at \'{2}\'",
								m_AutoReconnectSettings.MaxAttempts, typeof(T).Name, Address);
							attemptReconnect = false;
						}
					}
					else
					{
						// Removes the timer once connected, on a non-retryable error, or when auto
						// reconnect is off, so a later BeginReconnectTimer can create a new one.
						m_pReconnectTimer.Elapsed -= pReconnectTimer_Elapsed;
						m_pReconnectTimer.Stop();
						m_pReconnectTimer = null;
					}
				}
			}
			finally
			{
				if (_lockTaken) Monitor.Exit(m_ConnectMutex);
			}
			// ConnectFailed is raised only when no further retry is scheduled, including after the
			// attempt limit is reached.
			if (innerException != null && 
				!attemptReconnect)
			{
				FaultLogin(innerException);
			}
		}

		/// <summary>
		/// Raised on login faulted
		/// </summary>
		/// <param name="ex">The exception that raised the login fault</param>
		private void FaultLogin(Exception ex)
		{
			ConnectFailed eventer = m_ConnectFailed;
			if (eventer != null)
			{
				try
				{
					eventer(this, ex);
				}
				catch (Exception e)
				{
					Log.Instance.Error(e, typeof(T).Name);
				}
			}
		}

		public static X509Certificate2 AuthenticationCert { get; set; }

		protected WCFClient()
		{
			m_Password = string.Empty;
			m_Service = default(TChannel);
			m_EndpointConfigurationName = string.Empty;
			m_InstanceName = string.Empty;
			m_ConnectionName = string.Empty;
			m_RequestManager = new RequestManager();
			m_bFirstTimeConnecting = true;
			m_ConnectMutex = new object();
			m_KeepAliveRequest = new Request(BasicRequest.KeepAlive);
		}

		protected WCFClient(string endpointConfigurationName, ref AutoReconnectSettings autoReconnectSettings,
			string instanceName = "", string connectionName = "")
		{
			m_Password = string.Empty;
			m_Service = default(TChannel);
			// Overwritten right below; the early assignments mirror the default constructor.
			m_EndpointConfigurationName = string.Empty;
			m_InstanceName = string.Empty;
			m_ConnectionName = string.Empty;
			m_RequestManager = new RequestManager();
			m_bFirstTimeConnecting = true;
			m_ConnectMutex = new object();
			m_KeepAliveRequest = new Request(BasicRequest.KeepAlive);

			// AutoReconnectSettings is copied into the field, so the caller's own variable does
			// not see later Attempts changes even though it is passed by ref.
			m_AutoReconnectSettings = autoReconnectSettings;
			m_EndpointConfigurationName = endpointConfigurationName;
			m_InstanceName = instanceName;
			if (!string.IsNullOrEmpty(connectionName))
			{
				m_ConnectionName = connectionName;
			}
			else
			{
				// Without a connection name the instance name serves as the InstanceNotify key
				// prefix and as the log label.
				m_ConnectionName = m_InstanceName;
			}
		}

		/// <summary>
		/// Dispose of all threads, timers and handles in this instance.
		/// </summary>
		private void CleanupInstance()
		{
			/// Clear any outstanding requests
			m_RequestManager.Clear();

			/// Kill anything left over
			if (m_KeepAliveTimer != null)
			{
				TimerManager.Destroy(m_KeepAliveTimer, OnKeepAliveTimer);
				m_KeepAliveTimer = null;
			}
			if (m_Service != null)
			{
				UnassignEvents();
				m_Service = default(TChannel);
			}
		}

		/// <summary>
		/// Cleanup when the object is destroyed.
		/// </summary>
		public virtual void Dispose()
		{
			// Logout does nothing when not logged in, so the extra cleanup still releases a
			// channel left over from that case.
			Logout();
			CleanupInstance();
		}

		private event LoggedIn m_LoggedIn;
		/// <summary>Event that will be raised when the client log's in </summary>
		public event LoggedIn LoggedIn
		{
			add
			{
				m_LoggedIn += value;
				if (IsLoggedIn)
				{
					// A late subscriber is called right away when already logged in, so it does
					// not miss the state.
					value.Invoke(this);
				}
			}
			remove
			{
				m_LoggedIn -= value;
			}
		}

		private event LoggedOut m_LoggedOut;
		/// <summary>Event that will be raised when the client log's out </summary>
		public event LoggedOut LoggedOut
		{
			add
			{
				m_LoggedOut += value;
			}
			remove
			{
				m_LoggedOut -= value;
			}
		}

		private event Connecting m_Connecting;
		/// <summary>Event that will be raised when the client is connecting together</summary>
		public event Connecting Connecting
		{
			add
			{
				m_Connecting += value;
				// Connected and Connecting subscribers are likewise told the current state right
				// away.
				if (ConnectionState.Connecting == ConnectionStatus)
				{
					value.Invoke(this);
				}
			}

			remove
			{
				m_Connecting -= value;
			}
		}

		private event Connected m_Connected;

		/// <summary>Event that will be raised when the client has established a connection with the server</summary>
		public event Connected Connected
		{
			add
			{
				m_Connected += value;
				if (ConnectionState.Connected == ConnectionStatus)
				{
					value.Invoke(this);
				}
			}

			remove
			{
				m_Connected -= value;
			}
		}

		private event Disconnected m_Disconnected;
		/// <summary>Event that will be raised when the client has disconnected from the server</summary>
		public event Disconnected Disconnected
		{
			add
			{
				m_Disconnected += value;
			}

			remove
			{
				m_Disconnected -= value;
			}
		}

		private event LoginFailed m_LoginFailed;
		/// <summary>Event that will be raised when authentication failed</summary>
		public event LoginFailed LoginFailed
		{
			add
			{
				m_LoginFailed += value;
			}

			remove
			{
				m_LoginFailed -= value;
			}
		}

		private event ConnectFailed m_ConnectFailed;
		/// <summary>Event that will be raised when the client could not reconnect to the server</summary>
		public event ConnectFailed ConnectFailed
		{
			add
			{
				m_ConnectFailed += value;
			}

			remove
			{
				m_ConnectFailed -= value;
			}
		}

		public string Address
		{
			get
			{
				return m_Address;
			}
			set
			{
				m_Address = value;
			}
		}

		public string Username
		{
			get
			{
				return m_Username;
			}
			set
			{
				m_Username = value;
			}
		}


        /// <summary>Gets the connection status internally represented by the channel.</summary>
        /// <return>The connection state.</return>
		public ConnectionState ConnectionStatus
		{
            get
            {
                ConnectionState result = ConnectionState.Disconnected;
                ICommunicationObject iface = m_Service as ICommunicationObject;
                if (iface != null)
                {
                    switch (iface.State)
                    {
                        case CommunicationState.Opened:
                            result = ConnectionState.Connected;
                            break;
                        case CommunicationState.Opening:
                            result = ConnectionState.Connecting;
                            break;
                        // A Created, Closing, Closed or Faulted channel counts as Connecting while
                        // logged in, because the reconnect timer is expected to restore it.
                        default:
                            if (IsLoggedIn)
                            {
                                result = ConnectionState.Connecting;
                            }
                            else
                            {
                                result = ConnectionState.Disconnected;
                            }
                            break;
                    }
                }
                return result;
            }
		}

		/// <summary>True if connection loss will trigger automatic attempts to reconnect to the connected server.</summary>
		public bool AutoReconnect
		{
			get
			{
				return m_AutoReconnectSettings.AutoReconnect;
			}
			set
			{
				m_AutoReconnectSettings.AutoReconnect = value;
			}
		}

		/// <summary>The number of times to attempt reconnection, after initial lost connection (0 = indefinitely).</summary>
		public short AutoReconnectAttempts
		{
			get
			{
				return m_AutoReconnectSettings.MaxAttempts;
			}
			set
			{
				m_AutoReconnectSettings.MaxAttempts = value;
			}
		}

		/// <summary>Milliseconds to wait before automatically attempting to reconnect to a lost connection.</summary>
		public int AutoReconnectInterval
		{
			get
			{
				return m_AutoReconnectSettings.Interval;
			}
			set
			{
				m_AutoReconnectSettings.Interval = value;
			}
		}
        
    }
}
