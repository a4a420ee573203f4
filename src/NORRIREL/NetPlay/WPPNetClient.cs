/*
 * Client side of a two-player network game. Connect builds a NetLib client and subscribes to its
 * status changes. UpdateNetwork, called each frame, pumps the heartbeat, reads queued messages and
 * dispatches them through HandleMSG. It pings after 10 idle seconds and retries the connection
 * when it is lost. Progress is a state machine on NetState driven by TakeNextStep: validation
 * leads to a play-as request, then a full game update and Ready. Pressing Go then moves through
 * waiting for the host's Go and swapping OOBs into waiting for result steps. Each real state
 * change is logged and raised as a status event.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Storage;
using System.Net;
using NORRIREL.Elements;
using NORRIREL.Disp;
using NORRIREL.Engine;
using NORRIREL.Engine.Resolution;
using NORRIREL.NetPlay.NetLib;

namespace NORRIREL.NetPlay
{
    public class WPPNetClient : WPPNetBase
    {
        Random rand = new Random();
        public bool connectFailed = false;
        NetLib.NetConfig nac;
        NetLib.NetClient client;
        
        /// <summary>
        /// State saved at the first drop of a connection, or None when no drop is pending;
        /// OnConnectionEstablished restores it after a reconnect.
        /// </summary>
        protected NetworkClientState _netState;
        protected NetworkClientState _netStateBeforeLostConnection;

        /// <summary>
        /// Set by Disconnect; while true, a lost connection triggers no reconnect attempts, either
        /// in the status handler or in UpdateNetwork.
        /// </summary>
        public bool IntentionalDisconnect = false;
        /// <summary>
        /// Set when the host closed the link with the reason "User Initiated"; cleared on the next
        /// successful connection.
        /// </summary>
        public bool _hostIntentionallyDisconnected = false;
        public WPPNetClient(WPP theGame)
        {
            theApp = theGame;
            NetState = NetworkClientState.NeedIP;
            _netStateBeforeLostConnection = NetworkClientState.None;
            
        }

        double nextlog = 0.0f;
        /// <summary>
        /// Any previous client is unsubscribed before it is disconnected, so its own NotConnected
        /// event cannot start the reconnect logic. bFirstConnect is set so the next full game
        /// update loads as a first connect, and the first ping is due 10 seconds from now.
        /// Connection results arrive later through client_StatusChanged.
        /// </summary>
        public void Connect(string ip, int port)
        {
            if (this.client != null)
            {
                this.client.StatusChanged -= client_StatusChanged;
                this.client.Disconnect("");
                this.client.Shutdown(""); 
                client = null;
            }

            this.ipAddress = ip;
            this.ipPort = port;
            tsOfLastGameNodeUpdate = 0;
            IntentionalDisconnect = false;

            bFirstConnect = true;
            
            this.nac = new NetLib.NetConfig("WarPlanPacific");
            // The log is created once and reused across later Connect calls.
            if (Log == null)
            {
                Log = CreateLog();
            }
            

            this.client = new NetLib.NetClient(this.nac, Log);
            this.client.StatusChanged += client_StatusChanged;

            nextPingTotalSec = theApp.LastRealTime.TotalSeconds + 10.0f;

            this.client.Connect(ipAddress, ipPort);
        }

        public bool IsConnected
        {
            get
            {
                return 
                    client != null && 
                    client.Status == NetConnStatus.Connected;
            }
        }

        /// <summary>
        /// Gives IPAddress.None both when there is no client and when the client has no address
        /// yet.
        /// </summary>
        public IPAddress TcpIPAddress
        {
            get
            {
                if (client != null)
                {
                    if (client._ipa != null)
                    {
                        return client._ipa;
                    }
                    else
                    {
                        return IPAddress.None;
                    }
                }
                return IPAddress.None;
            }
        }

        

        /// <summary>
        /// Deadline in real-time seconds; every received message and every ping pushes it 10
        /// seconds ahead.
        /// </summary>
        double nextPingTotalSec = 0.0f;
        int iReadSeq = 0;
        /// <summary>
        /// Timestamp taken from the first UInt32 of each full game update; Connect resets it to 0.
        /// </summary>
        uint tsOfLastGameNodeUpdate = 0;
        int currentResStepSeq = 0;
        /// <summary>
        /// Only a real change is logged and raised through OnStatusChange; assigning the current
        /// value does nothing.
        /// </summary>
        public NetworkClientState NetState
        {
            get { return _netState; }
            set
            {
                if (_netState != value)
                {
                    if (Log != null)
                    {
                        string log = "StateChange from " + _netState.ToString() +
                            " to " + value.ToString();
                        Log.Info(log);
                    }

                    _netState = value;
                    OnStatusChange();
                }
            }
        }

        protected void OnStatusChange()
        {
            WPPNetStatusEventArgs status = new WPPNetStatusEventArgs();


            // ServerState is always NotAServer here, because this object is only ever the client
            // end.
            status.ClientState = NetState;
            status.ServerState = NetworkServerState.NotAServer;


            NotifyStatusChange(status);
        }

        public float AverageRountripTime()
        {
            if (client != null && client.ServerConnection != null)
            {
                return client.ServerConnection.AverageRoundtripTime;
            }
            return 0.0f;
        }

        /// <summary>
        /// Connected hands off to OnConnectionEstablished. Connecting shows Reconnecting after a
        /// loss and Connecting otherwise. NotConnected marks the link lost and, unless we
        /// disconnected on purpose, either shuts down for a deliberate host exit or saves state and
        /// tries to reconnect.
        /// </summary>
        private void client_StatusChanged(object sender, NetworkStatusEventArgs e)
        {
            if (e.Connection.Status == NetLib.NetConnStatus.Connected)
            {
                _hostIntentionallyDisconnected = false;
                OnConnectionEstablished();
            }
            if (e.Connection.Status == NetLib.NetConnStatus.Connecting)
            {
                if (_connectionLost)
                {
                    NetState = NetworkClientState.Reconnecting;
                }
                else
                {
                    NetState = NetworkClientState.Connecting;
                }
                // Clearing the flag lets UpdateNetwork resume heartbeats and reads while the
                // connection attempt proceeds.
                _connectionLost = false;
            }
            if (e.Connection.Status == NetLib.NetConnStatus.NotConnected)
            {
                _connectionLost = true;
                if (IntentionalDisconnect == false)
                {

                    // The host ended the session itself, so the client shuts down and tells the
                    // app instead of reconnecting.
                    if (e.Reason == "User Initiated")
                    {
                        client.Disconnect("Host Intentional");
                        client.Shutdown("Host Intentional");

                        _hostIntentionallyDisconnected = true;
                        theApp.TellClientHostDisconnected();
                        return;
                    }

                    // Only the first drop is recorded, so a chain of failed reconnects still
                    // restores the state held before the original loss.
                    if (_netStateBeforeLostConnection == NetworkClientState.None)
                    {
                        _netStateBeforeLostConnection = NetState;
                    }

                    if (AttemptToReconnect() == false)
                    {
                        NetState = NetworkClientState.Failed;
                    }
                }
            }
        }

        /// <summary>
        /// True from Connect until a full game update has loaded successfully.
        /// </summary>
        bool bFirstConnect = false;
        public long lTotalMSHandleFullGameUpdate = 0;
        public long lTotalMSHandleSendResolutionStep = 0;
        public long lNumHandleSendResolutionStep = 0;

        /// <summary>
        /// Three cases. With a live link, it pumps and dispatches messages. With a lost link not
        /// ended on purpose, it retries each frame and reports Disconnected if the retry cannot
        /// start. Otherwise it only logs why nothing was done.
        /// </summary>
        public override void UpdateNetwork()
        {
            if (client != null && _connectionLost == false)
            {
                try
                {
                    client.Heartbeat();
                }
                catch (Exception)
                {
                }

                NetMsg msg;

                bool bReadAMessage = false;
                while ((msg = ReadMessage()) != null)
                {
                    bReadAMessage = true;
                    // Any message from the host counts as proof of life, so the ping deadline
                    // moves on.
                    this.nextPingTotalSec = theApp.LastRealTime.TotalSeconds + 10.0f;

                    // Messages shorter than 10 bytes are logged and discarded, never handed to
                    // HandleMSG.
                    if (msg.Length >= 10)
                    {
                        HandleMSG(msg);
                    }
                    else
                    {
                        string log = "Read Message Errro:  msg too small, size = " + msg.Length.ToString();
                        Log.Error(log);
                        log = "msg: " + msg.ToArray().ToString();
                        Log.Error(log);
                    }
                }

                // A ping goes out only on a frame with no incoming message after the deadline has
                // passed.
                if (bReadAMessage == false && theApp.LastRealTime.TotalSeconds > nextPingTotalSec)
                {
                    PingHost();
                }

                base.UpdateNetwork();
            }
            else if (_connectionLost && this.IntentionalDisconnect == false)
            {
                NetState = NetworkClientState.Reconnecting;
                
                if (AttemptToReconnect() == false)
                {
                    NetState = NetworkClientState.Disconnected;
                    theApp.TellClientHostDisconnected();
                }
            }
            else
            {
                string log = "UpdateNetwork failure: ";
                if (client == null)
                {
                    log += "client is NULL ";
                }
                if (_connectionLost)
                {
                    log += "connection lost";
                }

                if (Log != null)
                {
                    Log.Error(log);
                }
            }
            
        }

        /// <summary>
        /// Each call enqueues whatever the client returned and dequeues one message from the base
        /// queue, so dispatch follows that queue's order. The loop in UpdateNetwork ends when the
        /// dequeue yields null.
        /// </summary>
        protected override NetMsg ReadMessage()
        {
            NetMsg msg = client.ReadMessage();
            EnqueuMsg(msg);

            return DequeueMsg();
        }

        /// <summary>
        /// While still Validating, the periodic ping resends the validation request instead.
        /// Otherwise the ping carries the last received sequence ID in its header, followed by
        /// _lastSentSeqID. The deadline is reset on both paths.
        /// </summary>
        protected void PingHost()
        {
            if (NetState == NetworkClientState.Validating)
            {
                SendValidate();
            }
            else
            {
                NetMsg msg = NewMessage(NetProtocolMsgType.Ping, NetProtocolMsgType.Ping, _lastRecSeqID);

                if (msg != null)
                {
                    // Write the next Sequnce # Id that we expect from the Host
                    msg.Write(_lastSentSeqID);
                    SendMessage(msg);

                    string log = "Pinging host, lastRec = " + _lastRecSeqID.ToString() + ", nextSend = " + _lastSentSeqID.ToString();
                    Log.Info(log);

                }
            }

            nextPingTotalSec = theApp.LastRealTime.TotalSeconds + 10.0f;
            
            
        }


        /// <summary>
        /// Dumps a message to a file numbered by iReadSeq, skipping its first byte; empty messages
        /// write nothing.
        /// </summary>
        protected void WriteTestFile(NetMsg msg)
        {
            if (msg.Length > 0)
            {
                string testfile = "C:\\foo" + iReadSeq.ToString() + ".xml";
                FileStream tfs = new FileStream(testfile, FileMode.Create);
                tfs.Write(msg.ToArray(), 1, msg.Length - 1);
                tfs.Close();
                iReadSeq++;
            }
        }

        /// <summary>
        /// The first data byte is the decision. The length-prefixed stream starts one byte later,
        /// past that byte. Grid assignments are applied before the decision, the ack uses sequence
        /// 0, and the current step is completed last.
        /// </summary>
        public void HandleActionButtonPressed(NetLib.NetMsg msg, uint resSeqID)
        {
            if (theApp != null)
            {
                NetState = NetworkClientState.ProcessingResultStep;
                Location.ActionDecision decision = (Location.ActionDecision)(msg.ReadByte());
                MemoryStream ms = ReadStreamFromMsgWithLength(msg, offsetToMsgData + 1);

                theApp.MakeNetGridAssignmetns(ms);
                theApp.NetworkMadeActionDecision(decision);

                SendAck(NetProtocolMsgType.ActionButtonPressed, 0);

                theApp.ActiveGame.CurStep.MarkComplete();
            }
        }


        public void HandleBattleReceived(NetLib.NetMsg msg, uint seqID)
        {
            

            // Battles are accepted only while a result step is awaited or in progress; in other
            // states the message is dropped with neither ack nor NAck.
            if (NetState == NetworkClientState.ProcessingResultStep ||
                NetState == NetworkClientState.WaitingForResultStep)
            {
                // send library a message so that it knows that we got a response
                // to send_battles right away - otherwise it will try resending this
                // message a few times
                theApp.BeginReceiveBattles(seqID);
                
                MemoryStream bs = ReadStreamFromMsgWithLength(msg);
                if (theApp.AddBattleFromStream(bs, seqID))
                {
                    SendAck(NetProtocolMsgType.SendBattles, seqID);
                    TakeNextStep();
                }
                else
                {
                    SendNAck(NetProtocolMsgType.SendBattles, seqID);
                }
            }
        }

        protected int _lastBattleReceived = -1;


        public void HandleMoreCombatTomorrow(NetLib.NetMsg msg, uint seqID)
        {
            // Fewer than 7 bytes means the boolean cannot be present, so the host gets a NAck.
            if (msg.Length >= 7)
            {
                bool bMore = msg.ReadBoolean();
                theApp.SetMoreCombatTomorrowForCurRes(bMore, seqID);

                SendAck(NetProtocolMsgType.SendMoreCombatTomorrow, seqID);
                TakeNextStep();
            }
            else
            {
                SendNAck(NetProtocolMsgType.SendMoreCombatTomorrow, seqID);
            }
        }

        /// <summary>
        /// The host forces the client state: a UInt16 is read from the length-prefixed stream and
        /// cast to NetworkClientState. No ack is sent.
        /// </summary>
        public void HandleResetState(NetLib.NetMsg msg, uint seqID)
        {
            MemoryStream bs = ReadStreamFromMsgWithLength(msg);
            BinaryReader br = new BinaryReader(bs);

            UInt16 state = br.ReadUInt16();
            this.NetState = (NetworkClientState)state;

        }


        public long lTotalMSHandleAirSquadrons = 0;
        public long lNumHandleAirSquadrons = 0;

        public long lTotalMSHandleBattle = 0;
        public long lNumHandleBattle = 0;

        /// <summary>
        /// The header yields the message type, its own sequence ID, a protocol type naming the
        /// related message, and a game sequence ID. Handlers receive the game sequence ID and,
        /// where needed, the protocol type.
        /// </summary>
        public void HandleMSG(NetLib.NetMsg msg)
        {
            LogHandledMessage(msg);

            uint msgSeqID;
            uint gameSeqID;
            NetProtocolMsgType protoType;
            
            NetProtocolMsgType msgType = ReadMsgHeader(msg, out msgSeqID, out protoType, out gameSeqID);

            switch (msgType)
            {
                case NetProtocolMsgType.Ack:
                    HandleAck(protoType, gameSeqID, msg);
                    break;

                case NetProtocolMsgType.NAck:
                    HandleNAck(protoType, gameSeqID, msg);
                    break;

                case NetProtocolMsgType.SendPlayAs:
                    HandleSendPlayAs(protoType, gameSeqID, msg);
                    break;

                case NetProtocolMsgType.SendFullGameUpdate:
                    HandleSendFullGameUpdate(protoType, gameSeqID, msg);
                    break;

                case NetProtocolMsgType.GoButtonPressed:
                    HandleGoButton(protoType, gameSeqID, msg);
                    break;

                case NetProtocolMsgType.SwapOOBs:
                    HandleSwapOOBs(protoType, gameSeqID, msg);
                    break;
                
                case NetProtocolMsgType.SendResolutionStep:
                    HandleSendResolutionStep(protoType, gameSeqID, msg);
                    break;

                case NetProtocolMsgType.SendAirSquadrons:
                    HandleAirSquadronReceived(msg, gameSeqID);
                    break;

                case NetProtocolMsgType.ActionButtonPressed:
                    HandleActionButtonPressed(msg, gameSeqID);
                    break;
                
                case NetProtocolMsgType.SendBattles:
                    HandleBattleReceived(msg, gameSeqID);
                    break;

                case NetProtocolMsgType.SendMoreCombatTomorrow:
                    HandleMoreCombatTomorrow(msg, gameSeqID);
                    break;


                case NetProtocolMsgType.SendNewTaskForce:
                    HandleNewTaskForce(msg, gameSeqID);
                    break;

                case NetProtocolMsgType.ResetState:
                    HandleResetState(msg, gameSeqID);
                    break;

                case NetProtocolMsgType.SendReactionMove:
                    HandleTFResponseMsg(msg, gameSeqID); 
                    break;

                case NetProtocolMsgType.SendLBAConcentrate:
                    HandleLBAConcentrateMsg(msg, gameSeqID);
                    break;

                // These are request types the client sends itself; if one is received it is
                // ignored, as are any unknown types.
                case NetProtocolMsgType.VerifyIP:
                case NetProtocolMsgType.GetPlayAs:
                case NetProtocolMsgType.GetFullGameUpdate:
                case NetProtocolMsgType.GoButtonCancelled:
                default:
                    break;
            }
            
        }

        

        /// <summary>
        /// An ack matching the pending message type clears it, so TakeNextStep moves on instead of
        /// resending. For example, an ack of VerifyIP sets IPAccepted, and TakeNextStep then sends
        /// GetPlayAs.
        /// </summary>
        public override void HandleAck(NetProtocolMsgType msgAckd, uint gameSeqID, NetLib.NetMsg msg)
        {
            if (msgAckd == lastMsgType)
            {
                ClearLastMessage();
            }

            switch (msgAckd)
            {
                case NetProtocolMsgType.VerifyIP:
                    NetState = NetworkClientState.IPAccepted;
                    break;

                case NetProtocolMsgType.SwapOOBs:
                    // One of the two swap flags; _weHaveHisOOB is set in HandleSwapOOBs, and
                    // SendGoButton clears both through ClearOOBSwapFlags.
                    _heHasOurOOB = true;
                    break;

                case NetProtocolMsgType.GoButtonCancelled:
                    NetState = NetworkClientState.Ready;
                    break;

                case NetProtocolMsgType.SendResolutionStep:
                    break;

                    
                case NetProtocolMsgType.SendAirSquadrons:
                    break;

                case NetProtocolMsgType.ActionButtonPressed:
                    break;

                default:
                    break;
            }

            base.HandleAck(msgAckd, gameSeqID, msg);

            TakeNextStep();

        }

        /// <summary>
        /// Only a rejected VerifyIP is final. Any other NAck calls TakeNextStep, which resends the
        /// pending message if one is held.
        /// </summary>
        public override void HandleNAck(NetProtocolMsgType msgNAckd, uint gameSeqID, NetLib.NetMsg msg)
        {
            if (msgNAckd == NetProtocolMsgType.VerifyIP) 
            {
                NetState = NetworkClientState.Rejected;
            }
            else
            {
                TakeNextStep();
            }
        }

        /// <summary>
        /// The side arrives as an enum name string; a string matching neither side, or a side the
        /// app refuses, is answered with a NAck. On success the header's protocol type goes to
        /// HandleAck, which advances the handshake.
        /// </summary>
        protected void HandleSendPlayAs(NetProtocolMsgType msgAckd, uint seqID, NetLib.NetMsg msg)
        {
            bool bOK = false;
            string playAsSide = msg.ReadString();

            if (sides.Allies.ToString() == playAsSide)
            {
                bOK = theApp.PlayAsReceivedFromHost(sides.Allies);
            }
            else if (sides.Japan.ToString() == playAsSide)
            {
                bOK = theApp.PlayAsReceivedFromHost(sides.Japan);
            }

            if (bOK)
            {
                HandleAck(msgAckd, seqID, msg);
            }
            else
            {
                SendNAck(NetProtocolMsgType.SendPlayAs, seqID);
            }
        }

        public void HandleSendFullGameUpdate(NetProtocolMsgType msgAckd, uint seqID, NetLib.NetMsg msg)
        {
            bool bOK = false;
                
            
            // Timestamp first; the game data begins 4 bytes after offsetToMsgData and runs to the
            // end of the message, msg.Length - offset bytes.
            tsOfLastGameNodeUpdate = msg.ReadUInt32();

            // make a memory stream for an xml doc
            int offset = offsetToMsgData + 4;
            MemoryStream ms = new MemoryStream(msg.ToArray(), offset, msg.Length - offset);

            theApp.LoadNetworkGame(ms, bFirstConnect);
            // Success is judged by ActiveGame being set after the load; only then is bFirstConnect
            // cleared and the state set to Ready.
            if (theApp.ActiveGame != null)
            {
                bOK = true;
                bFirstConnect = false;

                theApp.OnClientGotFullGameUpdate();

                NetState = NetworkClientState.Ready;
            }

            if (bOK)
            {
                ClearLastMessage();
                SendAck(NetProtocolMsgType.SendFullGameUpdate, seqID);
            }
            else
            {
                SendNAck(NetProtocolMsgType.SendFullGameUpdate, seqID);
            }
        }

        /// <summary>
        /// The host pressed Go. The pending message is cleared first so TakeNextStep does not
        /// resend it. If our Go is already out, the state becomes WaitingForHostGo, and
        /// TakeNextStep then sends our OOB.
        /// </summary>
        public void HandleGoButton(NetProtocolMsgType msgAckd, uint seqID, NetLib.NetMsg msg)
        {
            ClearLastMessage();
            

            if (NetState == NetworkClientState.SentGoButton)
            {
                
                NetState = NetworkClientState.WaitingForHostGo;
            }
            TakeNextStep();
        }

        protected void HandleSwapOOBs(NetProtocolMsgType msgAckd, uint seqID, NetLib.NetMsg msg)
        {
            ClearLastMessage();
            MemoryStream ms = ReadStreamFromMsgWithLength(msg);

            // The received OOB replaces the other side's. The ack is followed by TakeNextStep,
            // which enters resolution once both swap flags are set.
            if (theApp.ReplaceOOBWithOOBFromStream(ms, theApp.OtherSide))
            {
                _weHaveHisOOB = true;
                SendAck(NetProtocolMsgType.SwapOOBs, seqID);

                TakeNextStep();
            }
            else
            {
                SendNAck(NetProtocolMsgType.SwapOOBs, seqID);
            }
        }

        
        protected void HandleSendResolutionStep(NetProtocolMsgType msgAckd, uint seqID, NetLib.NetMsg msg)
        {
            ClearLastMessage();
            MemoryStream ms = ReadStreamFromMsgWithLength(msg);
            
            // Result steps outside these two states are dropped without a reply; an accepted one
            // resets nextSendTime but does not call TakeNextStep.
            if (NetState == NetworkClientState.WaitingForResultStep || 
                NetState == NetworkClientState.ProcessingResultStep)
            {
                if (theApp.AddClientResolutionStep(ms))
                {
                    this.nextSendTime = 0;
                    SendAck(NetProtocolMsgType.SendResolutionStep, seqID);
                }
                else
                {
                    SendNAck(NetProtocolMsgType.SendResolutionStep, seqID);
                }
            }
        }

        public void HandleAirSquadronReceived(NetLib.NetMsg msg, uint seqID)
        {
            if (NetState == NetworkClientState.ProcessingResultStep ||
                NetState == NetworkClientState.WaitingForResultStep)
            {
                // Called before every squadron message is parsed, not only before the first.
                theApp.BeginReceiveAirSquadrons();


                MemoryStream ms = ReadStreamFromMsgWithLength(msg);
                if (theApp.AddAirSquadronFromStream(ms, seqID))
                {
                    SendAck(NetProtocolMsgType.SendAirSquadrons, seqID);
                    TakeNextStep();
                }
                else
                {
                    SendNAck(NetProtocolMsgType.SendAirSquadrons, seqID);
                }
            }
        }

        /// <summary>
        /// Accepted in any state, and it does not advance the state machine.
        /// </summary>
        public void HandleNewTaskForce(NetLib.NetMsg msg, uint seqID)
        {
            MemoryStream ms = ReadStreamFromMsgWithLength(msg);
            if (theApp.AddNewTaskForceFromStream(ms))
            {
                SendAck(NetProtocolMsgType.SendNewTaskForce, seqID);
            }
            else
            {
                SendNAck(NetProtocolMsgType.SendNewTaskForce, seqID);
            }
        }

        /// <summary>
        /// The state recorded with the pending message is restored before resending. The message
        /// goes straight to the connection, so base.SendMessage is not run a second time, and then
        /// the ack wait restarts.
        /// </summary>
        protected void ResendLastMessage()
        {
            if (lastMsgSent != null)
            {
                string log = "Resending msg";

                log += ", connection status = " + client.Status.ToString();

                Log.Info(log);

                NetState = lastMsgState;
                SendMessageToConnection(lastMsgSent);
                AwaitingAck();
            }
        }
        

        /// <summary>
        /// Record of the message awaiting acknowledgement, read by ResendLastMessage and
        /// TakeNextStep; ClearLastMessage resets the type to Unknown and drops the message.
        /// </summary>
        NetLib.NetMsg lastMsgSent = null;
        NetProtocolMsgType lastMsgType = NetProtocolMsgType.Unknown;
        NetworkClientState lastMsgState;

        protected void ClearLastMessage()
        {
            lastMsgType = NetProtocolMsgType.Unknown;
            lastMsgSent = null;
        }


        
        /// <summary>
        /// Transmits, starts waiting for an ack (OnTimeout fires if none comes), and then returns
        /// what base.SendMessage returns.
        /// </summary>
        protected override uint SendMessage(NetLib.NetMsg msg)
        {
            
            SendMessageToConnection(msg);
            
            AwaitingAck();
            
            return base.SendMessage(msg);
        }

        /// <summary>
        /// ShouldSimulateLostconnection returns false, so every message goes out on the client's
        /// reliable unordered channel.
        /// </summary>
        protected override bool SendMessageToConnection(NetLib.NetMsg msg)
        {
            if (ShouldSimulateLostconnection())
            {
                simulatedLostConnection();
                return false;
            }
            else
            {
                return client.SendMessage(msg, NetChannel.ReliableUnordered);
            }
        }

        /// <summary>
        /// During Validating, PingHost already resends the validation request every 10 seconds, so
        /// a timeout does not resend.
        /// </summary>
        public override void OnTimeout()
        {
            if (NetState != NetworkClientState.Validating)
            {
                ResendLastMessage();
            }
        }

        // this will cause a new transmission to occur
        public void OnWrapTurn()
        {
            SendGetFullGameUpdate();
            
        }

        /// <summary>
        /// The highest supported game version is sent for the host to accept or reject. An ack sets
        /// IPAccepted and a NAck sets Rejected. The state changes before sending so the ack is
        /// handled in Validating.
        /// </summary>
        protected void SendValidate()
        {
            NetMsg msg = NewMessage(NetProtocolMsgType.VerifyIP, NetProtocolMsgType.Ack, 0);

            msg.Write(theApp.HighestSupportedGameVersionNumber);

            NetState = NetworkClientState.Validating;
            SendMessage(msg);
        }

        protected double nextSendTime = 0;

        
        protected void SendGetPlayAs()
        {
            NetMsg msg = NewMessage(NetProtocolMsgType.GetPlayAs, NetProtocolMsgType.Ack, 0);

            NetState = NetworkClientState.WaitingForPlayAs;
            SendMessage(msg);
        }

        /// <summary>
        /// Entering WaitingForGame makes TakeNextStep idle until the host's full game update
        /// arrives.
        /// </summary>
        protected void SendGetFullGameUpdate()
        {
            NetMsg msg = NewMessage(NetProtocolMsgType.GetFullGameUpdate, NetProtocolMsgType.SendPlayAs, 0);

            NetState = NetworkClientState.WaitingForGame;
            SendMessage(msg);
        }

        /// <summary>
        /// Swap flags are cleared first so each turn needs a fresh OOB exchange in both directions.
        /// </summary>
        public void SendGoButton()
        {
            ClearOOBSwapFlags();
            NetMsg msg = NewMessage(NetProtocolMsgType.GoButtonPressed, NetProtocolMsgType.GoButtonPressed, 0);

            NetState = NetworkClientState.SentGoButton;
            SendMessage(msg);
        }

        /// <summary>
        /// The state is left alone; the host's ack of the cancel sets Ready in HandleAck.
        /// </summary>
        public void SendGoButtonCancelled()
        {
            NetMsg msg = NewMessage(NetProtocolMsgType.GoButtonCancelled, NetProtocolMsgType.GoButtonPressed, 0);
            SendMessage(msg);
        }

        /// <summary>
        /// Serialises the playing side's OOB with a length prefix. Nothing is sent when there is no
        /// game or no OOB, and an exception while writing abandons the send with the state
        /// unchanged.
        /// </summary>
        protected void SendSwapOOBs()
        {
            GameNode g = theApp.ActiveGame;
            OOB oob = null;
            if (g != null)
            {
                oob = g.GetOOB(g.PlayingSide);
            }
            if (oob != null)
            {
                try
                {
                    MemoryStream ms = new MemoryStream();
                    oob.WriteToBinaryStream(ms);

                    NetMsg msg = CreateMsgFromStreamWithLength(NetProtocolMsgType.SwapOOBs,
                        NetProtocolMsgType.GoButtonPressed, 0, ms);

                    NetState = NetworkClientState.SwappingOOBs;
                    SendMessage(msg);

                    ms.Close();
                }
                catch (Exception)
                {

                }
            }
        }

        /// <summary>
        /// Acks and NAcks go straight to the connection and are only logged; they do not start an
        /// ack wait.
        /// </summary>
        public override void SendAck(NetProtocolMsgType msgToAck, uint seqID)
        {
            NetMsg msg = NewMessage(NetProtocolMsgType.Ack, msgToAck, seqID);
            
            SendMessageToConnection(msg);
            
            LogSentMessage(msg);
        }

        

        public override void SendNAck(NetProtocolMsgType msgToNAck, uint seqID)
        {
            NetMsg msg = NewMessage(NetProtocolMsgType.NAck, msgToNAck, seqID);
            
            SendMessageToConnection(msg);
            
            LogSentMessage(msg);
        }

        /// <summary>
        /// The state changes before sending so that the host's replies, such as result steps,
        /// battles and squadrons, pass the state checks in their handlers.
        /// </summary>
        public void SendActionDecision(Location.ActionDecision decision, uint resSeqID)
        {
            NetState = NetworkClientState.WaitingForResultStep;
            SendActionButtonPressed(decision, resSeqID);
        }

        /// <summary>
        /// After a reconnect, the saved state is restored and the host is told the last message ID
        /// received, instead of restarting the handshake. On a fresh connection, TakeNextStep from
        /// Connecting sends validation.
        /// </summary>
        protected override void OnConnectionEstablished()
        {
            _connectionLost = false;

            if (_netStateBeforeLostConnection != NetworkClientState.None)
            {
                NetState = _netStateBeforeLostConnection;
                _netStateBeforeLostConnection = NetworkClientState.None;

                SendLastMessageIDReceived();
            }
            else
            {
                TakeNextStep();
            }
            base.OnConnectionEstablished();
        }

        /// <summary>
        /// Reuses the existing client with the address and port stored by Connect.
        /// </summary>
        protected override void Reconnect()
        {
            if (Log != null)
            {
                Log.Info("Reconnect attempt");
            }

            if (client != null)
            {
                client.Connect(ipAddress, ipPort);
            }
        }

        /// <summary>
        /// The flag is set before disconnecting so the resulting NotConnected status starts no
        /// reconnect.
        /// </summary>
        public override void Disconnect()
        {
            this.IntentionalDisconnect = true;
            if (client != null)
            {
                client.Disconnect(IntentionalDisconnectReason);
                client.Shutdown(IntentionalDisconnectReason);
            }
        }

        protected override string CurNetStateAsString()
        {
            return NetState.ToString();
        }

        #region Take Next Step Methods
        /// <summary>
        /// A pending unacknowledged message always wins: it is resent and the state machine does
        /// not advance. Otherwise the current state picks the next request, so each ack or handler
        /// call moves the handshake one step.
        /// </summary>
        protected void TakeNextStep()
        {
            if (lastMsgSent != null)
            {
                ResendLastMessage();
                return;
            }

            switch (NetState)
            {
                case NetworkClientState.Connecting:
                    {
                        SendValidate();
                        break;
                    }
                case NetworkClientState.IPAccepted:
                    {
                        SendGetPlayAs();
                        break;
                    }
                case NetworkClientState.WaitingForPlayAs:
                    {
                        SendGetFullGameUpdate();
                        break;
                    }
                case NetworkClientState.SentGoButton:
                    {
                        LogNetInfo("TakeNextStep setting state to WaitingForHostGo");
                        NetState = NetworkClientState.WaitingForHostGo;
                        break;
                    }
                case NetworkClientState.WaitingForHostGo:
                    {
                        LogNetInfo("TakeNextStep calling SendSwapOOBs");
                        SendSwapOOBs();
                        break;
                    }
                case NetworkClientState.SwappingOOBs:
                    {
                        // Until both swap flags are set, nothing happens here; HandleAck and
                        // HandleSwapOOBs call this again as each half completes.
                        if (OOBSwapBothComplete)
                        {
                            LogNetInfo("TakeNextStep setting state to WaitingForResultStep and calling EnterNetworkResolutionMode");
                            NetState = NetworkClientState.WaitingForResultStep;
                             
                            theApp.EnterNetworkResolutionMode();
                        }
                        break;
                    }
                // Both states wait for the host's reply, so nothing is sent.
                case NetworkClientState.Validating:
                case NetworkClientState.WaitingForGame:
                    {
                        break;
                    }
                default:
                    {
                        LogNetInfo("TakeNextStep default case doing nothing");
                        break;
                    }
                
            }
            
            

        }
        #endregion

        #region Simulation Methods

        protected bool ShouldSimulateLostconnection()
        {
            return false;
        }

        protected void simulatedLostConnection()
        {
            client.Disconnect("no reason");
        }

        #endregion

        /// <summary>
        /// Set by Connect and reused by Reconnect.
        /// </summary>
        string ipAddress;
        int ipPort;
    }
}
