/*
 * Accepts TCP connections on a port and registers each one as a RemoteConnection keyed by its
 * stream, after a TLS handshake when a Certificate is set. Each connection runs its own
 * asynchronous receive loop that feeds completed reads to its packet parser. The connection
 * delegate is notified when a connection is added and when it drops. Send broadcasts one buffer to
 * every registered client and drops those that fail with a disconnect. The m_Connections
 * dictionary is shared by the accept, receive and send callbacks and is guarded by locking on
 * itself; removing an entry carries the duty to notify the delegate and close the stream.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Collections.Generic;
using Native;
using Jalvaro.Network;

namespace Jalvaro.Network
{
	public class SocketServer : IConnection, IDisposable
	{
		/// <summary>
		/// Notified through SocketClient.Notify with a null error on connect and on disconnect, and
		/// with the exception when the first receive cannot be posted.
		/// </summary>
		private ConnectionDelegate m_ConnectionDelegate;
		private Socket m_Socket;
		private AsyncCallback m_OnReceiveCallback;
		/// <summary>
		/// Keyed by each client's stream and accessed only under lock(m_Connections); whichever
		/// path removes an entry notifies and closes it.
		/// </summary>
		private Dictionary<IStream, RemoteConnection> m_Connections;
		private int m_Port;
		/// <summary>
		/// Volatile so that accept callbacks on pool threads see the write made by Dispose and stop
		/// posting accepts.
		/// </summary>
		private volatile bool m_Disposed = false;
		/// <summary>
		/// When set, accepted sockets are wrapped in TLS and added only after the handshake; it
		/// applies only to connections accepted after it is set.
		/// </summary>
		private X509Certificate m_Certificate;
		
		/// <summary>
		/// Static on RemoteConnection, so this reads and writes a single value shared by every
		/// server and connection.
		/// </summary>
		public int SendTimeoutMilliseconds
		{
			get
			{
				return RemoteConnection.SendTimeoutMilliseconds;
			}			
			set
			{
				RemoteConnection.SendTimeoutMilliseconds = value;
			}
		}
		
		public int Count
		{
			get
			{
				return m_Connections.Count;
			}
		}
		
		public X509Certificate Certificate
		{
			get
			{
				return m_Certificate;
			}
			set
			{
				m_Certificate = value;
			}
		}
		
		public SocketServer(int iPort, ConnectionDelegate connectionDelegate)
		{
			this.m_Connections = new Dictionary<IStream, RemoteConnection>();			
			this.m_Port = iPort;
			this.m_ConnectionDelegate = connectionDelegate;
			// Resets the shared send timeout to 200 for all RemoteConnection instances each time a
			// server is constructed.
			RemoteConnection.SendTimeoutMilliseconds =200;			
			this.m_OnReceiveCallback = new AsyncCallback(OnReceiveData);
		}
		
		/// <summary>
		/// Only RemoteConnection instances take a parser, and any other IConnection is ignored;
		/// OnReceiveData passes each completed read to it, and AddConnection notifies the delegate
		/// before posting the first receive.
		/// </summary>
		public void SetPacketParser(IConnection connection, IPacketParser packetParser)
		{	
			RemoteConnection g_Client = connection as RemoteConnection;
            if (g_Client != null)
            {
                g_Client.m_PacketParser = packetParser;
            }
		}
		
		/// <summary>
		/// Binds and listens on the first call, then posts an asynchronous accept; OnAccept posts
		/// the next one after each connection.
		/// </summary>
		public void Start(int backlog)
		{
			InitServer(backlog);
		}
		
		/// <summary>
		/// Closes client streams without notifying the delegate; their receive callbacks then find
		/// no dictionary entry and skip notification too.
		/// </summary>
		public void Stop()
		{
			lock (m_Connections)
			{
				foreach(IStream socket in m_Connections.Keys)
				{
					socket.Close();
				}
				m_Connections.Clear();
			}
			
			if (m_Socket != null)
			{
				m_Socket.Close();
				// With the listener null, a late OnAccept returns early and does not post another
				// accept.
				m_Socket = null;
			}
		}
		
		private void InitServer(int iBacklog)
		{
			if (m_Socket == null)
			{
				m_Socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				// Listens on IPv4 on all interfaces; Bind throws if the port is already in use.
				IPEndPoint endPoint = new IPEndPoint(IPAddress.Any, m_Port);					
				m_Socket.Bind(endPoint);
				m_Socket.Listen(iBacklog);
			}
			
			m_Socket.BeginAccept(new AsyncCallback(OnAccept), null);
		}
		
		/// <summary>
		/// Registers the stream, notifies the delegate, then posts the first receive, so the
		/// connection is listed and announced before any data can reach OnReceiveData.
		/// </summary>
		private RemoteConnection AddConnection(IStream socket)
		{
			RemoteConnection client = new RemoteConnection();
			
			client.m_Stream = socket;
			
			socket.Socket.Blocking = false;
			
			lock (m_Connections)
			{
			    m_Connections.Add(client.m_Stream, client);
			}
			
			SocketClient.Notify(m_ConnectionDelegate, client, null);
	
			try
			{
			    RemoteConnection.WaitForData(client, m_OnReceiveCallback);
			}
			catch (Exception e)
			{
			    // If the first receive cannot be posted, the delegate gets the exception and the
			    // entry is removed before the exception reaches the accept or handshake callback.
			    SocketClient.Notify(m_ConnectionDelegate, client, e);
			    lock (m_Connections)
			    {
					m_Connections.Remove(client.m_Stream);
			    }
		    	throw;
			}
			
			return client;
		}

        private void OnAuthenticateAsServer(IAsyncResult iAr)
        {
            // Completes the handshake and registers the authenticated stream like a plain one; any
            // failure, including one from AddConnection, is logged and the stream is closed.
            SslSocketStream s = (SslSocketStream)iAr.AsyncState;
            try
            {
                s.EndAuthenticateAsServer(iAr);
                AddConnection(s);
            }
            catch (Exception e)
            {
                Log.Instance.Critical(e);
                s.Close();
            }
        }
        
        private void OnAccept(IAsyncResult iAr)
        {
            // A null listener means Stop has run, and returning here ends the accept loop.
            if (m_Socket != null)
            {
                RemoteConnection client = null;
                Socket clientSocket = null;
		
				try
				{
					clientSocket = m_Socket.EndAccept(iAr);			
					// On the TLS path the connection is added later in OnAuthenticateAsServer, so
					// client stays null here.
					if (m_Certificate != null)
					{
				         SslSocketStream sslSocket = new SslSocketStream(clientSocket, 
				        	new RemoteCertificateValidationCallback(RemoteConnection.OnValidateCertificateCallback), 
				        	new LocalCertificateSelectionCallback(RemoteConnection.OnLocalCertificateSelectionCallback));
		            	sslSocket.BeginAuthenticateServer(m_Certificate, new AsyncCallback(OnAuthenticateAsServer), sslSocket);						
					}
					else
					{
		            	client = AddConnection(new SocketStream(clientSocket));
					}
				}
				catch (Exception err)
				{
		            Log.Instance.Error(err, Kernel32.GetLastErrorString());

                    if (client != null)
                    {
                        if (!client.Connected || RemoteConnection.IsDisconnectError(err))
                        {
                            lock (m_Connections)
                            {
                                if (m_Connections.ContainsKey(client.m_Stream))
                                {
                                    m_Connections.Remove(client.m_Stream);                                    
                                }
                                SocketClient.Notify(m_ConnectionDelegate, client, null);
                                client.m_Stream.Close();
                            }
                        }
                    }
                    else if (clientSocket != null)// client is not available, close the socket, happens for SSL connections
                    {
                        clientSocket.Close();
                    }
				}
				finally
				{
			        // Posting again in finally keeps accepting after one connection fails; it
			        // stops once Stop has cleared the listener or Dispose has set m_Disposed.
			        if (m_Socket != null && !m_Disposed)
			        {
                        // Wait for the next connection.
                        try
                        {
                            m_Socket.BeginAccept(new AsyncCallback(OnAccept), null);
                        }
                        catch (ObjectDisposedException)
                        {
                            //we can ignore this, as it could happen if we are currently disposing the class
                        }
			        }
				}
            }
        }
        
   		/// <summary>
   		/// Sends to every registered client while holding the lock, so accepts and disconnect
   		/// handling wait until the whole broadcast ends; clients failing with a disconnect are
   		/// dropped, other errors are logged and the client is kept.
   		/// </summary>
   		public void Send(byte[] buffer, int size)
		{
			List<RemoteConnection> lOffline = null;
			
			lock (m_Connections)
			{
				foreach(RemoteConnection client in m_Connections.Values)
				{
					try
					{
						client.Send(buffer, size);
					}
					catch(Exception e)
					{
						if (!client.Connected || RemoteConnection.IsDisconnectError(e))
						{
							if (lOffline == null)
							{
								 lOffline = new List<RemoteConnection>();
							}
							lOffline.Add(client);
						}
						else
						{
							Log.Instance.Error(e, "Socket Send Address: {0}", client.Address);
						}
					}
				}
				
				// Removed after the loop, because a Dictionary cannot be changed while it is being
				// enumerated.
				if (lOffline != null)
				{
					foreach(RemoteConnection c in lOffline)
					{
						m_Connections.Remove(c.m_Stream);
					}
				}
			}
			
			// Notifies and closes outside the lock, so the delegate runs without holding it; only
			// entries this call removed are handled.
			if (lOffline != null)
			{
				foreach(RemoteConnection c in lOffline)
				{
					SocketClient.Notify(m_ConnectionDelegate, c, null);
					c.m_Stream.Close();
				}
			}
			
		}
		
		#region IConnection implementation
		
		public bool Connected
		{			
			get
			{
				// A listening socket never reports Connected; the server is up while it is bound.
				Socket s = m_Socket;
				if (s == null)
					return false;
				return s.IsBound;
			}
		}
		
		public string Address
		{
			get
			{
				// Valid only while the listener exists; m_Socket is null before Start and after
				// Stop.
				return m_Socket.LocalEndPoint.ToString();
			}			
		}
		#endregion
		
		private void OnReceiveData(IAsyncResult result)
		{
			RemoteConnection g_Client = (RemoteConnection)result.AsyncState;
			
			// no longer valid
			if (g_Client.m_Stream == null)
				return;
			
            bool disconnect = false;

    		try
    		{
		        int read = 0;
		        // EndReceive is skipped for a stream that is no longer connected; read then stays
		        // 0, which counts as a disconnect.
		        if (g_Client.m_Stream.Connected)
		        {
                    read = g_Client.m_Stream.EndReceive(result);
		        }

		        if (read > 0)
		        {
		            // The parser handles these bytes before the next receive is posted, so
		            // receives for one client never overlap.
		            g_Client.m_PacketParser.ProcessWrite(g_Client, read);
	               
	                //Continue wait for more data
                    RemoteConnection.WaitForData(g_Client, m_OnReceiveCallback);
		        }
		        
		        // seems that there is not data to read and the client connection might be closed
                if (read <= 0 || !g_Client.m_Stream.Connected)
                {
                    disconnect = true;
                }
            	
			}
			catch (Exception err)
			{
				// Recognized disconnect errors end the connection; other exceptions are only
				// logged and the entry stays registered.
				if (RemoteConnection.IsDisconnectError(err))
            	{						        	
                    disconnect = true;
            	}
            	else
            	{
            		Log.Instance.Error(err, Kernel32.GetLastErrorString());
            	}			
			}

            if (disconnect)
            {
            	bool removed = false;
    		    lock (m_Connections)
    		    {
                    // Only the caller that finds and removes the entry notifies and closes it, so
                    // a client already dropped by Send or Stop is not reported twice.
                    if (m_Connections.ContainsKey(g_Client.m_Stream))
                    {
                        removed = true;
                        m_Connections.Remove(g_Client.m_Stream);
                    }
    		    }
    		
                if (removed)
                {
	                if (g_Client.m_Stream.Connected)
	                {
	                    g_Client.m_Stream.Disconnect();
	                }
	                SocketClient.Notify(m_ConnectionDelegate, g_Client, null);
	                g_Client.m_Stream.Close();
                }
            }
			
		}		
		
        /// <summary>
        /// Sets the flag before Stop so that an accept completing during shutdown does not post
        /// another accept.
        /// </summary>
        public void Dispose()
        {
        	m_Disposed = true;
            Stop();
        }
	}
}
