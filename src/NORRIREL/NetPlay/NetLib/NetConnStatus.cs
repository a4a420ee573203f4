namespace NORRIREL.NetPlay.NetLib
{
    /// <summary>
    /// Describes the current status of the connection
    /// </summary>
    public enum NetConnStatus
    {
        Disconnected,
        /// <summary>
        /// Alias with the same value as Disconnected, so the two compare equal.
        /// </summary>
        NotConnected = Disconnected,
        Connecting,
        Connected,
        Reconnecting,
        Disconnecting,
    }
}
