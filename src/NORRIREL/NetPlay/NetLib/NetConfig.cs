using System.Collections.Generic;
using System.Net;

namespace NORRIREL.NetPlay.NetLib
{
    /// <summary>
    /// Settings shared by a NetServer or NetClient
    /// </summary>
    public class NetConfig
    {
        /// <summary>
        /// Both ends must use the same identifier, or the connection is refused
        /// </summary>
        public string ApplicationIdentifier;

        /// <summary>
        /// Port the server listens on (0 for a client)
        /// </summary>
        public int Port;

        public int MaximumConnections = 32;

        /// <summary>
        /// Local address to listen on and report; null or Any means all local addresses
        /// </summary>
        public IPAddress PreferredIPA;

        /// <summary>
        /// Local addresses never to report as our own (e.g. virtual adapters)
        /// </summary>
        public List<IPAddress> IgnoreIPA;

        public string ServerName = "";

        public NetConfig(string appId)
            : this(appId, 0)
        {
        }

        public NetConfig(string appId, int port)
        {
            ApplicationIdentifier = appId;
            Port = port;
        }
    }
}
