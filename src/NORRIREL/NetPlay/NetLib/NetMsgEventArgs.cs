using System;

namespace NORRIREL.NetPlay.NetLib
{
    /// <summary>
    /// Event args for received net messages.
    /// </summary>
    public sealed class NetMsgEventArgs : EventArgs
    {
        /// <summary>
        /// The message that was receieved.
        /// </summary>
        public NetMsg Message;

        /// <summary>
        /// Construct a new instance of the NetMsgEventArgs class.
        /// </summary>
        /// <param name="msg">The NetMsg that was received.</param>
        public NetMsgEventArgs(NetMsg msg)
        {
            // No null check here, so a null msg is stored as given and handlers may see Message as
            // null.
            Message = msg;
        }
    }
}
