/*
 * GetBuffer returns a buffer, write offset and free space by reference, and ProcessWrite takes the
 * count of bytes written.
 */
namespace Jalvaro.Network
{
    public interface IPacketParser
    {
        event WriteProcessingFinished WriteProcessingFinished;

        void GetBuffer(ref byte[] buffer, ref int iWriteOffset, ref int iAvailableBytes);
        void ProcessWrite(IConnection connection, int iBytesWritten);
    }
}
