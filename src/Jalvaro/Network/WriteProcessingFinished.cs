/*
 * Event signature that passes back the connection and the byte buffer involved.
 */
namespace Jalvaro.Network
{
    public delegate void WriteProcessingFinished(IConnection connection, byte[] buffer);
}
