/*
 * Handler signature for a packet delivered as an offset-and-length slice of a byte array.
 */
namespace Jalvaro.Network
{
    public delegate void PacketDelegate(IConnection connection, byte[] packet, int iOffset, int iLength);
}
