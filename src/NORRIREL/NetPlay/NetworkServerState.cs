/*
 * Names the stages a networked game session passes through, with host-only and client-only steps.
 */
namespace NORRIREL.NetPlay
{
    public enum NetworkServerState
    {
        /// <summary>
        /// NotAServer is zero, the default value.
        /// </summary>
        NotAServer = 0, WaitingForConnection, SentPlayAs, SentFullGameUpdate, Ready, WaitingForHostGo, WaitingForClientGo,

        WaitingToSwapOOBs, SwappingOOBs, SendingResultStep,

        // Host
        ProcessingResultStep, WaitingForClient, SendingResultData,

        // Client
        CompletedResultStep,

        Disconnected, Failed
    }
}
