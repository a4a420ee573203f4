/*
 * States of a network client, from connecting and validating, through play-as and game updates and
 * result steps, to disconnect, failure and rejection.
 */
namespace NORRIREL.NetPlay
{
    public enum NetworkClientState
    {
        None,
        NotAClient,
        NotConnected,
        NeedIP,
        Connecting,
        Validating,
        IPAccepted,
        WaitingForPlayAs,
        WaitingForGame,
        Ready,
        SentGoButton,
        WaitingForHostGo,
        SwappingOOBs,
        WaitingForResultStep,
        ProcessingResultStep,
        Disconnected,
        Failed,
        Reconnecting,
        Rejected
    }
}
