/*
 * Byte-sized codes for network protocol messages. Link-control messages such as resends, pings and
 * acknowledgements come first, followed by game-state exchanges. Each value is set explicitly.
 */
namespace NORRIREL.NetPlay
{
    public enum NetProtocolMsgType : byte
    {
        Unknown 		= 0,
        /// <summary>
        /// Shares the value 0 with Unknown, so the two names compare equal.
        /// </summary>
        Undefined 		= Unknown,
        RequestResend 		= 1,
        UnableToResend 		= 2,
        SequenceRecieved	= 3,
        Ping 			= 4,
        Ack 			= 5,
        NAck 			= 6,
        VerifyIP 		= 7,
        GetPlayAs 		= 8,
        SendPlayAs 		= 9,
        GetFullGameUpdate       = 10,
        SendFullGameUpdate 	= 11,
        GoButtonPressed 	= 12,
        GoButtonCancelled       = 13,
        SwapOOBs 		= 14,
        SendResolutionStep 	= 15,
        SendAirSquadrons 	= 16,
        ActionButtonPressed     = 17,
        SendBattles 		= 18,
        SendMoreCombatTomorrow 	= 19,
        SendNewTaskForce 	= 20,
        SendReactionMove 	= 21,
        SendLBAConcentrate	= 22,
        ResetState                  = 23,
        LastMsgIDReceived           = 24,
    }
}
