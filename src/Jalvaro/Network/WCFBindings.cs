using System.ServiceModel;
using System.ServiceModel.Channels;

namespace Jalvaro.Network
{
    /// <summary>
    /// Preset WCF bindings. The net.tcp ones enable port sharing, which depends on the Net.TCP Port
    /// Sharing service.
    /// </summary>
    public static class WCFBindings
    {
        /// <summary>
        /// Create a security binding that will use windows authentication for clients
        /// </summary>
        public static NetTcpBinding CreateWindowsAuth()
        {
            return new NetTcpBinding(SecurityMode.Transport)
            {
                PortSharingEnabled = true,
                Security =
                {
                    Transport =
                    {
                        ClientCredentialType = TcpClientCredentialType.Windows
                    }
                }
            };            
        }
        
        /// <summary>
        /// Create a security binding that will use Jalvaro architecture for authentication
        /// Jalvaro differs from WCF UserName in the way that Jalvaro does not use provider services until it is needed
        /// to authenticate to the asset, with the Interface.
        /// </summary>
        public static NetTcpBinding CreatedJalvaroAuth()
        {
            // The username is sent in the message, and the transport protects the channel.
            return new NetTcpBinding(SecurityMode.TransportWithMessageCredential)
            {
                PortSharingEnabled = true,
                Security =
                {
                    Message =
                    {
                        ClientCredentialType = MessageCredentialType.UserName
                    }
                }
            };  
        }
        
        public static Binding CreateTCPWithMessageSecurity()
        {
            return new NetTcpBinding(SecurityMode.Message)
            {
                Security =
                {
                    Message = 
                    {
                        ClientCredentialType = MessageCredentialType.UserName
                    }
                },
                PortSharingEnabled = true
            };
        }
        
        public static Binding CreateWSHttpWithMessageSecurity()
        {
            return new WSHttpBinding(SecurityMode.Message)
            {
                Security =
                {
                    Message = 
                    {
                        ClientCredentialType = MessageCredentialType.UserName
                    }
                }
            };
        }
        
        /// <summary>
        /// No security at all: the UserName credential type set here does not apply with
        /// SecurityMode.None.
        /// </summary>
        public static Binding CreateHttpWithoutMessageSecurity()
        {
            return new WSHttpBinding(SecurityMode.None)
            {
                Security =
                {
                    Message = 
                    {
                        ClientCredentialType = MessageCredentialType.UserName
                    }
                }
            };
        }
    }
}
