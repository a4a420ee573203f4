namespace NORRIREL.NetPlay.NetLib
{
    /// <summary>
    /// Type of handshake message, used inside NetMsgType.Handshake packets
    /// </summary>
    internal enum NetHandshakeType : byte
    {
        /// <summary>
        /// Values are numbered implicitly from 0 and stored as a byte, so reordering them changes
        /// their encoded values.
        /// </summary>
        Connect,
        ConnectResponse,
        ConnectionEstablished,
        Disconnected
    }
}
