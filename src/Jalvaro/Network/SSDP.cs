/*
 * Sends and receives SSDP datagrams over UDP: searches and announcements go out to a multicast
 * group, and incoming searches and notifications become events. Start opens two IPv4 sockets on a
 * pool thread and blocks until that finishes. One socket is bound to the group's port and joined
 * to the group. The other is bound to a system-chosen port for sending and for unicast replies.
 * Each socket keeps one receive pending at a time; OnReceive parses the text, raises
 * DeviceDiscovery for M-SEARCH or DeviceOnline/DeviceOffline for NOTIFY, then re-arms. Search,
 * Announce and Answer need a prior successful Start, and Stop or Dispose closes both sockets,
 * which ends the receive loops.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Text.RegularExpressions;
using System.Net.NetworkInformation;
using System.Linq;

namespace Jalvaro.Network
{
    /// <summary>
    /// Handler for device discovery responses.
    /// </summary>
    /// <param name="name">Name of the device.</param>
    /// <param name="endpoint">Endpoint the discovery request came from.</param>
    public delegate void DeviceDiscovery(string name, IPEndPoint endpoint);
    public delegate void DeviceOnline(string name, string location, string host);
    public delegate void DeviceOffline(string name, string location, string host);

    /// <summary>
    /// Simple Service Discovery Protocol.
    /// </summary>
    public class SSDP : IDisposable
    {
        /// <summary>
        /// Thread Safe Socket for SSDP
        /// </summary>
        private class ThreadSafeSocket
        {
            /// <summary>
            /// Stop sets this to null after closing it, and OnReceive reads that null to tell a
            /// closed socket from a live one.
            /// </summary>
            public Socket socket;
            /// <summary>
            /// Reused by every receive on this socket, which works because OnReceive finishes
            /// parsing before it posts the next receive; each datagram is read into at most 1024
            /// bytes.
            /// </summary>
            public byte[] buffer;
            public ThreadSafeSocket()
            {
                this.buffer = new byte[1024];
            }
        }		
        const string SEARCH = "M-SEARCH * HTTP/1.1\r\n" +
                              "Host: {1}\r\n" +
                              "Man: \"ssdp:discover\"\r\n" +
                              "MX: 5\r\n" +
                              "ST: {0}\r\n\r\n";

        /// <summary>
        /// {0} is the NTS value (ssdp:alive or ssdp:byebye), {1} the target and {2} the unique
        /// service name; OnReceive reads the same NTS, ST and USN headers back.
        /// </summary>
        const string NOTIFY = "NOTIFY * HTTP/1.1\r\n" +
                              "NTS: {0}\r\n" +
                              " ST: {1}\r\n" +
                              "USN: {2}\r\n" +
                              "Ext:\r\n" +
                              "Cache-Control: no-cache=\"Ext\", max-age = 5000\r\n\r\n";
        const string DISCOVER = "ssdp:discover";
        const string ONLINE = "ssdp:alive"; 
        const string OFFLINE = "ssdp:byebye";
        const string MULTICAST_ADDRESS = "239.255.255.250";
        const int PORT = 1900; // UPnP port
        
        /// <summary>
        /// Group address and port from configuration; sends go to this endpoint, and the listening
        /// socket binds to its port.
        /// </summary>
        private IPEndPoint m_MulticastEndPoint;
        /// <summary>
        /// IPAddress.Any means no single interface is configured, and SendData then sends one copy
        /// per suitable network interface.
        /// </summary>
        private IPAddress m_Interface;
        private ThreadSafeSocket m_ClientSocket;
        private ThreadSafeSocket m_ServerSocket;
        /// <summary>
        /// Built once so that ConnectSockets joins, and Stop drops, the same group and interface
        /// pair.
        /// </summary>
        private MulticastOption m_MulticastOption;
        /// <summary>
        /// Handler lists behind the three events; delegates are immutable, so each change publishes
        /// a new list and a handler read once into a local cannot change under the reader.
        /// </summary>
        private DeviceDiscovery iDiscoverDevice;
        private DeviceOnline  iDeviceOnline;
        private DeviceOffline  iDeviceOffline;

        #region IDisposable Members

        /// <summary>
        /// Stop only closes the sockets and sets them to null, so Start can open them again
        /// afterwards; subscribed handlers stay attached.
        /// </summary>
        public void Dispose()
        {
            Stop();
        }

        #endregion

        #region Events
        /// <summary>
        /// Occurs when a discovery response is received.
        /// </summary>
        public event DeviceDiscovery DeviceDiscovery
        {
	    	add
	    	{
				// Lock-free subscribe: read the current list, build a combined one, and publish it
				// only if the field still holds what was read; if another thread changed it in
				// between, CompareExchange returns the newer value and the loop retries with it.
				DeviceDiscovery tmp = iDiscoverDevice;
				DeviceDiscovery Add;
				do
				{
				    Add = tmp;
				    DeviceDiscovery Compare =
				          (DeviceDiscovery)Delegate.Combine(Add, value);
				    tmp = System.Threading.Interlocked.CompareExchange(ref iDiscoverDevice, Compare, Add);
				} while ((object)tmp != (object)Add);
	        }
	        remove
	        {
				// Same compare-and-retry loop using Delegate.Remove; removing a handler that is
				// not subscribed leaves the list unchanged.
				DeviceDiscovery tmp = iDiscoverDevice;
				DeviceDiscovery Remove;
				do
				{
				    Remove = tmp;
				    DeviceDiscovery Compare =
				          (DeviceDiscovery)Delegate.Remove(Remove, value);
				    tmp = System.Threading.Interlocked.CompareExchange(ref iDiscoverDevice, Compare, Remove);
				} while ((object)tmp != (object)Remove);

	        	
	        }
        }
        
        /// <summary>
        /// Same lock-free add and remove pattern as DeviceDiscovery, applied to iDeviceOnline.
        /// </summary>
        public event DeviceOnline DeviceOnline
        {
	    	add
	    	{
				DeviceOnline tmp = iDeviceOnline;
				DeviceOnline Add;
				do
				{
				    Add = tmp;
				    DeviceOnline Compare =
				          (DeviceOnline)Delegate.Combine(Add, value);
				    tmp = System.Threading.Interlocked.CompareExchange(ref iDeviceOnline, Compare, Add);
				} while ((object)tmp != (object)Add);
	        }
	        remove
	        {
				DeviceOnline tmp = iDeviceOnline;
				DeviceOnline Remove;
				do
				{
				    Remove = tmp;
				    DeviceOnline Compare =
				          (DeviceOnline)Delegate.Remove(Remove, value);
				    tmp = System.Threading.Interlocked.CompareExchange(ref iDeviceOnline, Compare, Remove);
				} while ((object)tmp != (object)Remove);
	        }
        }
        
        /// <summary>
        /// Same lock-free add and remove pattern, applied to iDeviceOffline.
        /// </summary>
        public event DeviceOffline DeviceOffline
        {
	    	add
	    	{
				DeviceOffline tmp = iDeviceOffline;
				DeviceOffline Add;
				do
				{
				    Add = tmp;
				    DeviceOffline Compare =
				          (DeviceOffline)Delegate.Combine(Add, value);
				    tmp = System.Threading.Interlocked.CompareExchange(ref iDeviceOffline, Compare, Add);
				} while ((object)tmp != (object)Add);
	        }
	        remove
	        {
				DeviceOffline tmp = iDeviceOffline;
				DeviceOffline Remove;
				do
				{
				    Remove = tmp;
				    DeviceOffline Compare =
				          (DeviceOffline)Delegate.Remove(Remove, value);
				    tmp = System.Threading.Interlocked.CompareExchange(ref iDeviceOffline, Compare, Remove);
				} while ((object)tmp != (object)Remove);
	        }
        }

        #endregion        

        #region Properties

        public bool Started
        {
            get
            {
                // Counts as started if either socket exists; a failed start leaves neither.
                if (m_ClientSocket.socket == null && m_ServerSocket.socket == null)
                {
                    return false;
                }
                return true;
            }
        }

        #endregion

        #region Constructors
        public SSDP()
        {
            // Configuration/SSDP may name the group (Address), its Port and the one local
            // Interface to join and send on; by default the UPnP group on every interface.
            ItemContainer config = Configuration.Instance.GetContainer("Configuration").GetContainer("SSDP") ?? new ItemContainer();
            // IPAddress.Parse throws FormatException for a configured Address or Interface that is
            // not an address, so bad configuration fails at construction rather than in Start.
            IPAddress address = IPAddress.Parse(Convert.ToString(config.Get("Address", MULTICAST_ADDRESS)));
            m_Interface = IPAddress.Parse(Convert.ToString(config.Get("Interface", IPAddress.Any)));
            m_MulticastEndPoint = new IPEndPoint(address, Convert.ToInt32(config.Get("Port", PORT)));
            
            m_ClientSocket = new ThreadSafeSocket();
            m_ServerSocket = new ThreadSafeSocket();
                        
            m_MulticastOption = new MulticastOption(address, m_Interface);
        }		
        #endregion

        #region NetworkImplementation

        /// <summary>
        /// Configure the Multicast Listener Socket
        /// </summary>
        private bool ConnectSockets()
        {
            // Opens only the sockets not yet open, the multicast one first; any failure calls
            // Stop, which closes both, so the outcome is both sockets or neither.
            bool success = true;
            if (m_ClientSocket.socket == null) // multicast client socket to receive multicast announcements
            {
                try
                {
                    m_ClientSocket.socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);                    
                    try
                    {
                        //enable debug on multicast socket
                        //to make sure that the IP layer would not loopback our
                        //announce message back to the server we will ignore
                        //messages from ourself
                        m_ClientSocket.socket.SetSocketOption(SocketOptionLevel.Udp, SocketOptionName.Debug, true);
                    }
                    catch{}

                    // to allow multiple clients on the same machine.
                    m_ClientSocket.socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);

                    //bind address and port
                    m_ClientSocket.socket.Bind(new IPEndPoint(IPAddress.Any, m_MulticastEndPoint.Port));

                    // set socket options
                    m_ClientSocket.socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 5); // hops
                    // Joins the group on the configured interface, else on the default one only.
                    m_ClientSocket.socket.SetSocketOption(SocketOptionLevel.IP,SocketOptionName.AddMembership, m_MulticastOption);

                    // The first receive is posted only after the group is joined; from then on
                    // OnReceive keeps one receive pending until the socket is closed.
                    BeginReceive(m_ClientSocket); // listen to announcements

                }
                catch (Exception err)
                {
                    // Stop closes the half-configured socket and sets it to null, so Started
                    // reports false and a later Start retries from scratch.
                    Stop();
                    success = false;
                    Log.Instance.Error("ConnectSockets: Failed to connect to multicast socket: {0}", err);
                }
            }
           
            // Skipped after a multicast failure, because Stop has already closed everything.
            if (success && m_ServerSocket.socket == null) // Server socket to send multicast announcements
            {
                try
                {
                    m_ServerSocket.socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                    try
                    {
                        m_ClientSocket.socket.SetSocketOption(SocketOptionLevel.Udp, SocketOptionName.Debug, true);
                    }
                    catch{}
                    // Port 0 lets the system pick a free port; searches and announcements leave
                    // from it, so unicast replies to them arrive here.
                    m_ServerSocket.socket.Bind(new IPEndPoint(IPAddress.Any, 0));
                    // Replies are read too, but OnReceive raises events only for M-SEARCH and
                    // NOTIFY, so other datagrams are read and dropped.
                    BeginReceive(m_ServerSocket); // listen to replies		
                }
                catch (Exception err)
                {
                	// Also closes the multicast socket opened above, so a failure here leaves
                	// neither socket open.
                	Stop();
                	success = false;
                    Log.Instance.Error("ConnectSockets: Failed to connect to unicast socket: {0}", err);
                }
            }
            return success;
        }
        
        /// <summary>
        /// Starts the NetworkSSDP client/server
        /// This will establish the multicast connection for the course of the application
        /// and bequeath it in this class.
        /// </summary>        
        public bool Start()
        {
            // Starts as true so that an instance that is already started reports success without
            // reconnecting.
            Result connection = new Result();
            connection.owner = this;
            connection.success = true;

            if (!Started)
            {
                Connector connector = new Connector();
                connector.result = connection;
                connector.waitEvent = new AutoResetEvent(false);
                // Set to false before the work item runs; Connector overwrites it with the outcome
                // of ConnectSockets.
                connection.success = false;
                // ConnectSockets runs on a thread-pool thread while the caller blocks on the
                // event, so Start returns only once both sockets are open or the attempt has
                // failed; the wait has no timeout.
                ThreadPool.QueueUserWorkItem(connector.Connect);
                connector.waitEvent.WaitOne();                
            }
            
            return connection.success;
        }
       
       /// <summary>
       /// Stop the SSDP client/server
       /// </summary>
       public void Stop()
       {
            if (m_ClientSocket.socket != null)
            {
                // A start that failed before joining the group has no membership to drop.
                try
                {
                    m_ClientSocket.socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.DropMembership, m_MulticastOption);
                }
                catch{}
                m_ClientSocket.socket.Close();
                // Setting the field to null is what OnReceive checks, so the receive loop ends
                // instead of re-arming on a closed socket.
                m_ClientSocket.socket = null;
            }
            if (m_ServerSocket.socket != null)
            {
                m_ServerSocket.socket.Close();
                m_ServerSocket.socket = null;
            }
       }
        
#endregion

        #region NetworkMethods

        /// <summary>
        /// Carries the outcome of ConnectSockets from the pool thread back to Start.
        /// </summary>
        private sealed class Result
        {
            public bool success;
            public SSDP owner;
        }

        /// <summary>
        /// Work-item state: Connect runs ConnectSockets on the owner, stores the result, then sets
        /// waitEvent, which releases the thread waiting in Start.
        /// </summary>
        private sealed class Connector
        {
            public Result result;
            public AutoResetEvent waitEvent;
            public void Connect(Object unused)
            {
                result.success = result.owner.ConnectSockets();
                waitEvent.Set();
            }
        }
        
        /// <summary>
        /// Requires that a Start succeeded and no Stop has run since; without that, sends would
        /// reach a null socket.
        /// </summary>
        private void Validate()
        {
            if (!Started)
                throw new InvalidOperationException("The Network SSDP was not yet initialized");
        }
        
        /// <summary>
        /// Search for specific device
        /// </summary>
        public void Search(string searchTarget)
        {
            Validate();
            
            string str = String.Format(SEARCH, searchTarget, m_MulticastEndPoint);
            Byte[] data = Encoding.UTF8.GetBytes(str);
            
            SendData(data);               
        }
        
        /// <summary>
        /// Advertise Online/Offline of a device
        /// this will place a message on specific
        /// SSDP address and port
        /// </summary>
        public void Announce(string searchTarget, string name, bool online)
        {
            Validate();
            
            // online selects ssdp:alive or ssdp:byebye for NTS, and receivers raise DeviceOnline
            // or DeviceOffline from that value.
            string str = String.Format(NOTIFY, online ? ONLINE : OFFLINE, searchTarget, name);
            Byte[] data = Encoding.UTF8.GetBytes(str);
            
            SendData(data);                
        }
        
        /// <summary>
        /// Answer a search
        /// </summary>
        public void Answer(string searchTarget, string name, IPEndPoint endpoint)
        {
        	// Always announces as alive, sent by unicast from the system-chosen-port socket
        	// directly to the given endpoint, such as the one a DeviceDiscovery handler receives.
        	Validate();
        	
        	string str = String.Format(NOTIFY, ONLINE, searchTarget, name);
            Byte[] data = Encoding.UTF8.GetBytes(str);            

            m_ServerSocket.socket.SendTo(data, 0, data.Length, SocketFlags.None, endpoint);        	
        }
    
        /// <summary>
        /// Send a datagram packet
        /// </summary>
        private void SendData(byte[] buffer)
        {
            // With a configured interface, the multicast interface is picked by that address and
            // the datagram is sent once; otherwise it is repeated on each qualifying network
            // interface below.
            if (!IPAddress.Any.Equals(m_Interface))
            {
                m_ServerSocket.socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, m_Interface.GetAddressBytes());
                m_ServerSocket.socket.SendTo(buffer, 0, buffer.Length, SocketFlags.None, m_MulticastEndPoint);
                return;
            }
            // Example: with Interface left at Any and two interfaces that are up,
            // multicast-capable and IPv4, the same datagram goes out twice, once per interface; if
            // none qualify, nothing is sent and no error is raised.
            NetworkInterface[]	sNics = NetworkInterface.GetAllNetworkInterfaces();

            foreach (NetworkInterface nic in sNics)
            {
                nic.GetIPProperties();
                 if (nic.GetIPProperties().MulticastAddresses.Any()  && nic.SupportsMulticast == true
                     && nic.OperationalStatus == OperationalStatus.Up)
                 {
                     //this is a proper NIC, then we'll use it.
                     IPInterfaceProperties props = nic.GetIPProperties();
                     IPv4InterfaceProperties ipv4Props = props.GetIPv4Properties();
                     if (ipv4Props != null)
                     {
                            // The MulticastInterface option also accepts an interface index in
                            // network byte order instead of an address, which selects this
                            // interface for the next send.
                            m_ServerSocket.socket.SetSocketOption(SocketOptionLevel.IP,
                                SocketOptionName.MulticastInterface,
                                    IPAddress.HostToNetworkOrder(ipv4Props.Index));
                            m_ServerSocket.socket.SendTo(buffer, 0, buffer.Length, SocketFlags.None, m_MulticastEndPoint);
                     }                     
                 }
            }
        }
       
        /// <summary>
        /// Asynchronous Receive Method
        /// </summary>
        private void BeginReceive(ThreadSafeSocket socket)
        {
            // Placeholder sender that BeginReceiveFrom requires; the real sender comes back from
            // EndReceiveFrom in OnReceive.
            EndPoint receiveEndPoint = new IPEndPoint(IPAddress.Any, 0);
            // The ThreadSafeSocket travels as the async state, so OnReceive knows which socket and
            // buffer completed.
            socket.socket.BeginReceiveFrom(socket.buffer, 0, socket.buffer.Length, SocketFlags.None, ref receiveEndPoint, new AsyncCallback(OnReceive), socket);
        }
       
        /// <summary>
        /// Receive SSDP Datagrams Asynchronous callback
        /// </summary>
        private void OnReceive(IAsyncResult iAr)
        {
            ThreadSafeSocket tss = iAr.AsyncState as ThreadSafeSocket;
            // Stop sets the field to null after closing, so this ends the loop without calling
            // EndReceiveFrom.
            if (tss.socket == null)
            {
                //disconnected
                return;
            }
            try
            {
                // EndReceiveFrom replaces this with the sender's address and port.
                EndPoint endPoint = new IPEndPoint(IPAddress.None, 0);
                Int32 length = tss.socket.EndReceiveFrom(iAr, ref endPoint);

                // An empty datagram raises nothing, but the finally block still re-arms.
                if (length > 0)
                {
                    // extract datagram information
                    string recData = Encoding.UTF8.GetString(tss.buffer, 0, length);
                    // Case-sensitive header match; a line ST: "upnp:rootdevice" yields
                    // upnp:rootdevice once the surrounding spaces and quotes are trimmed, and a
                    // missing header leaves the target empty.
                    Match match = Regex.Match(recData, @"\bST:(.*)\r");
                    string target = match.Groups["1"].Value;

                    target = target.TrimStart(new char[]{' ', '"'});
                    target = target.TrimEnd(new char[]{' ', '"'});
                                                            				
                    // The first token is the request method; anything other than M-SEARCH or
                    // NOTIFY, such as an HTTP/1.1 status line, raises no event.
                    match = Regex.Match(recData, @"^(\S+)");
                    if (match.Groups["1"].Value == "M-SEARCH")
                    {
                        // Case-insensitive so that both MAN and Man headers match; only the value
                        // ssdp:discover raises DeviceDiscovery.
                        match = Regex.Match(recData, @"MAN:(.*)\r", RegexOptions.IgnoreCase);
                        string action = match.Groups["1"].Value;
                        action = action.TrimStart(new char[]{' ', '"'});
                        action = action.TrimEnd(new char[]{' ', '"'});
                        if (action == DISCOVER)
                        {
                            // Copied to a local so a concurrent unsubscribe cannot clear the field
                            // between the null check and the call.
                            DeviceDiscovery d = iDiscoverDevice;
                            if (d != null)
                            {
                                // Handlers run on the receive callback before the next receive is
                                // posted, so a slow handler delays later datagrams on this socket.
                                d(target, (IPEndPoint)endPoint);
                            }
                        }
                    }                       
                    else if (match.Groups["1"].Value == "NOTIFY")
                    {
                        // NTS and USN are matched case-sensitively; an NTS that is neither
                        // ssdp:alive nor ssdp:byebye raises nothing.
                        match = Regex.Match(recData, @"NTS:(.*)\r");
                        string status = match.Groups["1"].Value;
                        

                        status = status.TrimStart(new char[]{' ', '"'});
                        status = status.TrimEnd(new char[]{' ', '"'});
                                                
                        match = Regex.Match(recData, @"USN:(.*)\r");
                        string name = match.Groups["1"].Value;
                                                
                        name = name.TrimStart(new char[]{' ', '"'});
                        name = name.TrimEnd(new char[]{' ', '"'});
                          
                        if (status == ONLINE)
                        {
                            DeviceOnline d = iDeviceOnline;
                            if (d != null)
                            {
                                // The parsed ST value fills the location parameter, and the
                                // sender's IP address fills host.
                                d(name, target, ((IPEndPoint)endPoint).Address.ToString());
                            }
                        }
                        else if (status == OFFLINE)
                        {
                            DeviceOffline d = iDeviceOffline;
                            if (d != null)
                            {
                                d(name, target, ((IPEndPoint)endPoint).Address.ToString());
                            }
                        }
                    }
                }
            }
        	catch (ObjectDisposedException)
        	{
        		//this might happen during client disconnection
        	}
            catch(Exception e)
            {
                // Other failures, including exceptions thrown by event handlers, are logged, and
                // the loop goes on.
                Log.Instance.Error(e);
            }
            finally
            {
                // Re-arming in finally keeps the listener running after parse or handler errors;
                // it stops only once Stop has set the socket to null.
                if (tss.socket != null)
                {
                    // wait for more datagrams
                    try
                    {
                        BeginReceive(tss);
                    }
                    catch (ObjectDisposedException)
                    {
                        //this might happen during client disconnection
                    }
                    catch (Exception e1)
                    {
                        Log.Instance.Error(e1);
                    }
                }
            }
        }
        #endregion
    }
}
