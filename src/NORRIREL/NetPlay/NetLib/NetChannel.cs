namespace NORRIREL.NetPlay.NetLib
{
    /// <summary>
    /// Delivery channel of a user message. The transport is a TCP stream, so every
    /// channel is delivered reliably and in order; the value only documents intent.
    /// </summary>
    public enum NetChannel
    {
        ReliableUnordered,
        Comm
    }
}
