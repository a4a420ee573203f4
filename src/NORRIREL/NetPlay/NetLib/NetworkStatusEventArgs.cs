using System;

namespace NORRIREL.NetPlay.NetLib
{
    /// <summary>
    /// Event args for when a network connection changes status.
    /// </summary>
    public sealed class NetworkStatusEventArgs : EventArgs
    {
        /// <summary>
        /// The connection that changed status.
        /// </summary>
        public NetConn Connection;

        /// <summary>
        /// The previous state of the connection.
        /// </summary>
        public NetConnStatus PreviousStatus;

        /// <summary>
        /// The reason why the connection status changed.
        /// Use this to determine messages to display to the user.
        /// Common values include:
        ///  - the empty string: this is expected and does not require
        ///    exceptional processing. This usually means that either the
        ///    connection itself timed out gracefully, or the status transitioned
        ///    from or into NetConnStatus.None.
        ///  - "Timed out": this means the connection itself timed out and 
        ///    required exceptional processing.
        ///  - "Bye: [whatever the app puts here]": the remote machine sent a 
        ///    NetMsgType.Bye message to close the connection gracefully.
        ///  - other values: there was a network or internal error that caused
        ///    this connection to fail.
        /// Applications should be prepared to handle future values as well
        /// as the above listed, since it is impractical to extensively inumerate
        /// every possible circumstance where this value can be changed.
        /// </summary>
        public string Reason;

        /// <summary>
        /// Construct a new instance of the NetworkStatusEventArgs class.
        /// </summary>
        public NetworkStatusEventArgs()
        {
        }
    }
}
