/*
 * Abstracts a connection that sends byte buffers and reports its address and state.
 */
using System.Net.Sockets;

namespace Jalvaro.Network
{
    public interface IConnection
    {
        void Send(byte[] buffer, int size);
        bool Connected { get; }
        string Address { get; }
    }
}
