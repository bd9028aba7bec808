/*
 * Defines a client contract in which Login takes a server, user name and password and Logout ends
 * the session. Events report connecting, connection failures, login results and logout, and
 * automatic reconnection is set by a flag, an attempt count and an interval.
 */
using System;

namespace Jalvaro.Network
{
    public delegate void LoggedIn(object sender);
    public delegate void LoggedOut(object sender);
    public delegate void LoginFailed(object sender, string userName, string address, Exception exception);

    public interface IClient
    {
        event LoggedIn LoggedIn;
        event LoggedOut LoggedOut;
        event Connecting Connecting;
        event Connected Connected;
        event Disconnected Disconnected;
        event LoginFailed LoginFailed;
        event ConnectFailed ConnectFailed;

        string Address { get; set; }
        string Username { get; }
        ConnectionState ConnectionStatus { get; }
        bool AutoReconnect { get; set; }
        /// <summary>
        /// The attempt count is a short, so it cannot exceed 32767.
        /// </summary>
        short AutoReconnectAttempts { get; set; }
        int AutoReconnectInterval { get; set; }

        void Login(string server, string username, string password);

        void Logout();
    }
}
