using System;

namespace Proxy.Mono.Transport.PrxNetClient
{
    public enum TransportProtocols
    {
        Tcp
    }

    /// <summary>
    /// Arguments of a viewer joining or leaving a session; nothing here raises them.
    /// </summary>
    public class WireProtocolViewerEnteredJointArgs : EventArgs
    {
    }
}
