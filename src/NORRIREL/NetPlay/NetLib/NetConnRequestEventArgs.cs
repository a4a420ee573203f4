using System;
using System.Net;

namespace NORRIREL.NetPlay.NetLib
{
    /// <summary>
    /// Event args that contain information that need to be passed when a connection
    /// request is received.
    /// </summary>
    public sealed class NetConnRequestEventArgs : EventArgs
    {
        /// <summary>
        /// The endpoint this request originates from.
        /// </summary>
        public IPEndPoint EndPoint;

        /// <summary>
        /// Any custom data that came with the connection request. This may be
        /// useful to exchange a secret password, for example.
        /// </summary>
        public byte[] CustomData;

        /// <summary>
        /// Whether or not the application allows this connection to proceed.
        /// </summary>
        public bool MayConnect = true;

        /// <summary>
        /// If the application denies the connection (MayConnect set to false)
        /// the application may specify a reason why, which will be returned
        /// to the requester.
        /// </summary>
        public string DenialReason;

        /// <summary>
        /// Construct a new instance of the NetConnRequestEventArgs class.
        /// </summary>
        public NetConnRequestEventArgs()
        {
        }
    }
}
