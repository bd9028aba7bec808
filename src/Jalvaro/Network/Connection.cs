/*
 * Callback signatures for connection progress, each given the sender; ConnectFailed also gets the
 * exception.
 */
using System;

namespace Jalvaro.Network
{
    public delegate void Connecting(object sender);
    public delegate void Connected(object sender);
    public delegate void Disconnected(object sender);
    public delegate void ConnectFailed(object sender, Exception exception);
}
