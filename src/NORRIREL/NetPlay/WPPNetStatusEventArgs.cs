using System;

namespace NORRIREL.NetPlay
{
    /// <summary>
    /// Raised by WPPNetBase.NetStatusChanged when the client or server state changes
    /// </summary>
    public class WPPNetStatusEventArgs : EventArgs
    {
        public NetworkClientState ClientState = NetworkClientState.NotAClient;
        public NetworkServerState ServerState = NetworkServerState.NotAServer;
    }
}
