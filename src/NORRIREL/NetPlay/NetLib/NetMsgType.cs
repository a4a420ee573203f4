namespace NORRIREL.NetPlay.NetLib
{
    /// <summary>
    /// Built-in packet types
    /// </summary>
    internal enum NetMsgType : int
    {
        None,
        Handshake,
        PingPong,
        Discovery,
        UserFragmented,
        Acknowledge,
        AcknowledgeBitField,

        /// <summary>
        /// Implicit values above run from 0 to 6, so inserting a type before User would also take
        /// the value 7.
        /// </summary>
        User = 7	// User-defined datagram
    }
}
