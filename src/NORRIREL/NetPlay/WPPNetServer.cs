using System;
using System.Collections.Generic;
using System.Net;
using NORRIREL;
using NORRIREL.NetPlay.NetLib;
using NORRIREL.Elements;
using NORRIREL.Engine;
using NORRIREL.Engine.Resolution;
using static NORRIREL.Elements.Location;
using System.IO;
using System.Diagnostics;

namespace NORRIREL.NetPlay
{
	public class WPPNetServer : WPPNetBase
	{
		private NetConfig nac;
		private NetServer server;
		private List<IPAddress> rejectedConnections;
		private bool _bClientConnectionVerified;
		private GameNode _currentGameNode;
        /// <summary>
        /// MinValue means nothing has been heard from the client yet. OnTimeout skips the
        /// one-minute silence check until the first message of 10 or more bytes arrives.
        /// </summary>
        private TimeSpan _lastCommunicationFromClient = TimeSpan.MinValue;
		private NetConn _clientConnected;
		private IPEndPoint _clientEndPoint;
		public bool _clientIntentionallyDisconnected;
		protected NetworkServerState _netState;
		private NetworkServerState NetStateBeforeDisconnect;
        private bool _bOnLoad = true;

        //recorded as ticks at the real time where the current game node was sent to the client
        private UInt32 tsOfLastGameNodeUpdate;
        protected Stopwatch ackStopwatch = new Stopwatch();
        protected NetProtocolMsgType msgTiming;

        private NetMsg lastMsgSent;
        private NetProtocolMsgType lastMsgType;
        private NetworkServerState lastMsgState;

        //AD values for ResolveASPBattle.  Set to true if the client had made an AD for the current resStep
        private bool _clientMadeActionDecision;
        //if the client has not made an AD for the current resStep (ResolveASPBattle, ResolveSurfaceAction, Invasion) when the host hits
        //Go, the host AD is recorded here, so that when the client AD is made, the client can be sent the host's AD
        public ActionDecision _hostAD;

 		#region Constructors
		public WPPNetServer(WPP theGame, IPAddress preferredIPA, int port)
		{
			theApp = theGame;

            // MaxValue marks that no full game update has been sent yet. SendFullGameUpdate
            // replaces it with whole milliseconds of real time.
            tsOfLastGameNodeUpdate = UInt32.MaxValue;

			nac = new NetConfig("WarPlanPacific", port);
			nac.PreferredIPA = preferredIPA;
			nac.IgnoreIPA = theApp.IgnoreIPA;
			nac.MaximumConnections = 32;
			nac.ServerName = "WarPlanPacific";

			// The log is created before the first state change so that change is logged. The
			// setter skips logging while Log is null.
			Log = CreateLog();

			NetState = NetworkServerState.WaitingForConnection;
			
			server = new NetServer(nac, Log);
            
			server.StatusChanged += new EventHandler<NetworkStatusEventArgs>(server_StatusChanged);
		}
		#endregion

        #region Properties
        public float AverageRountripTime()
        {
            if (_clientConnected != null)
            {
                return _clientConnected.AverageRoundtripTime;
            }

            // 0 when no client is connected.
            return 0;
        }
        public IPAddress TcpIPAddress
        {
            get
            {
                if (server != null)
                {
                    if (server._ipa != null)
                    {
                        return server._ipa;
                    }
                    else
                    {
                        // IPAddress.None stands for both "no server" and "no bound address".
                        return IPAddress.None;
                    }
                }
                else
                {
                    return IPAddress.None;
                }
            }
        }

		public NetworkServerState NetState
		{
			get
			{
				return _netState;
			}

			set
			{
				// Setting the same state again neither logs nor raises a status change.
				if (_netState != value)
				{
                    if (Log != null)
                    {
                        string msg = "StateChange from " + _netState.ToString() + " to " + value.ToString();
                        Log.Info(msg);
                    }

					_netState = value;

					OnStatusChange();
				}
			}
		}
		#endregion
        /// <summary>
        /// We're a server.  We send a notification to the app letting it know that the server's
        /// state has changed, but that the client state remains NotAClient
        /// </summary>
        protected void OnStatusChange()
        {
            WPPNetStatusEventArgs theArgs = new WPPNetStatusEventArgs();
            theArgs.ClientState = NetworkClientState.NotAClient;
            theArgs.ServerState = this.NetState;

            this.NotifyStatusChange(theArgs);
        }

		#region Connection State Handling
		protected bool IsConnRejected(NetConn conn)
		{
			if (conn == null)
			{
				return true;
			}
			else
			{
				bool bRetVal = false;

				if (rejectedConnections != null)
				{
					// Rejection is by IP address only, so any later connection from that address
					// is refused whatever its port. A null connection counts as rejected.
					bRetVal = rejectedConnections.Contains(conn.RemoteEndpoint.Address);
				}

				return bRetVal;
			}
		}

		public void ConnectionVerified(NetConn conn)
		{
			this._bClientConnectionVerified = true;
			
			// Just say that we received the message and go forward
			this.SendAck(NetProtocolMsgType.VerifyIP, 0);
		}

		public void ConnectionRejected(NetConn conn)
		{
			if(rejectedConnections == null)
			{
				rejectedConnections = new List<IPAddress>();
			}

			// The address is added again on each rejection, so the list can hold duplicates.
			rejectedConnections.Add(conn.RemoteEndpoint.Address);			

			this.SendNAck(NetProtocolMsgType.VerifyIP, 0);
		}

		protected void AcceptConnection(NetConn clientConnection) 
		{
			if (IsConnRejected(clientConnection) == false)
			{
				// Verification is reset on every fresh accept, so a new client must pass VerifyIP
				// again. A reconnection from the remembered endpoint keeps the earlier
				// verification.
				_bClientConnectionVerified = false;
				_clientConnected = clientConnection;
				_clientEndPoint = _clientConnected.RemoteEndpoint;

                OnConnectionEstablished();
			}
		}

		protected void AcceptReConnection(NetConn clientConnection)
		{
			_clientConnected = clientConnection;
			NetState = NetStateBeforeDisconnect;

            OnConnectionEstablished();
		}

		void server_StatusChanged(object sender, NetworkStatusEventArgs e)
		{
			if (e.Connection.Status == NetConnStatus.Connected)
			{
				_clientIntentionallyDisconnected = false;
				// A fresh client is accepted only when no endpoint is remembered. After a drop,
				// only the same remote endpoint is taken back as a reconnection, and a connection
				// from any other endpoint is ignored.
				if (_clientConnected == null)
				{
					if (_clientEndPoint == null)
					{
						this.AcceptConnection(e.Connection);
					}
					else if (_clientEndPoint.Equals(e.Connection.RemoteEndpoint))
					{
						this.AcceptReConnection(e.Connection);
					}
				}
				else
				{
					// we are already connected. Just update the endpoint. We don't want to send another "Accept"
					_clientConnected = e.Connection;
					_clientEndPoint = _clientConnected.RemoteEndpoint;
				}
			}
			if (e.Connection.Status == NetConnStatus.Disconnected)
			{
                // Is this client that intentionally disconnected?  Hope so.
				if (_clientConnected != null)
                {
					if (_bClientConnectionVerified == true)
					{
						// Only a verified client that disconnects with IntentionalDisconnectReason
						// shuts the server down. Any other drop leaves it listening so the same
						// endpoint can reconnect.
						if (e.Reason == IntentionalDisconnectReason)
						{
							_clientIntentionallyDisconnected = true;
							server.Shutdown("Client Intentional");
							// Same thing we do if the host shuts down / cancels out
		                    theApp.TellHostClientDisconnected();
                            DumpSendMsgList();
						}
					}
                }
			
				// No matter what happens, we have no connected client, and we go to the disconnected state
                _clientConnected = null;
				// The state is saved before it is overwritten with Disconnected so
				// AcceptReConnection can restore it. A second Disconnected event in a row would
				// save Disconnected itself.
				NetStateBeforeDisconnect = NetState;

				NetState = NetworkServerState.Disconnected;
			}
		}

        /// <summary>
        /// The client hasn't ack'd the last message sent - has to be either a lost command from
        /// us, or a lost ack from them
        /// Resend the last message and go on
        /// </summary>
        public override void OnTimeout()
        {
            bool bShouldResend = true;

            // Don't resend if the client hasn't called home for a minute.
            // This is a miserable compromise for now.
            if (_lastCommunicationFromClient != TimeSpan.MinValue)
            {
                // Example: last contact at 50 s of real time and now at 120 s gives 70 s of
                // silence, which is over the minute. The host is told the client is gone and
                // nothing is resent.
                if (theApp.LastRealTime > (_lastCommunicationFromClient + new TimeSpan(0, 1, 0)))
                {
                    bShouldResend = false;
                    theApp.TellHostClientDisconnected();
                }
            }

            if (bShouldResend == true)
            {
                ResendLastMessage();
            }
        }
		#endregion

		#region Network Utilities

		/// <summary>
		/// Calls Heartbeat on the net connection, then determines if any messages have
		/// been received, and forwards them appropriately
		/// </summary>
		public override void UpdateNetwork()
		{
			if (server != null)
			{
				try
				{
					// Heartbeat exceptions are swallowed so that incoming messages are still read
					// this frame.
					server.Heartbeat();
				}
				catch (System.Exception)
				{
				}

				NetMsg inmsg;
				while ((inmsg = this.ReadMessage()) != null)
				{
                    // Messages under 10 bytes are dropped unhandled and do not refresh the
                    // last-contact time. So a client that sends only short messages still times
                    // out after a minute.
                    if (inmsg.Length >= 10)
                    {
						_lastCommunicationFromClient = theApp.LastRealTime;
                        HandleMSG(inmsg);
                    }
				}

                base.UpdateNetwork();
			}
		}

		/// <summary>
		/// Each read is queued first and the next queued message is returned, so the result can be
		/// one read on an earlier call. The loop in UpdateNetwork stops only when the queue gives
		/// back null.
		/// </summary>
		protected override NetMsg ReadMessage()
		{
			NetMsg inmsg = server.ReadMessage();
	
            EnqueuMsg(inmsg);

            return DequeueMsg();
		}

        /// <summary>
        /// The network has tossed our msg
        /// Send it again
        /// </summary>
        protected void ResendLastMessage()
        {
            if (lastMsgSent != null)
            {
                string msg = "Resending msg";

                if (_clientConnected != null)
                {
                    msg += (", connection status = " + _clientConnected.Status.ToString());
                }
                else
                {
                    // With no client connected nothing is resent. The state drops to Disconnected
                    // and no resend is logged.
                    msg += ", no client connected";
                    this.NetState = NetworkServerState.Disconnected;
                    return;
                }
                Log.Info(msg);

                LogSentMessage(lastMsgSent);

				// The state recorded with the last message is restored before resending, so the
				// ack is handled against the state the message was first sent in.
				NetState = lastMsgState;

                SendMessageToConnection(lastMsgSent);
				AwaitingAck();
            }
        }

        protected void ClearLastMessage() 
        {
            lastMsgSent = null;
        }
       
		protected override uint SendMessage(NetMsg msg, bool bLogMessage)
		{
            // The message is transmitted here. The value returned to callers comes from the base
            // call.
            SendMessageToConnection(msg);

			return base.SendMessage(msg, bLogMessage);
		}

		protected override uint SendMessage(NetMsg msg)
		{
			return this.SendMessage(msg, true);
		}

        protected override bool SendMessageToConnection(NetMsg msg)
        {
            if (_clientConnected != null)
            {
                return (server.SendMessage(msg, _clientConnected, NetChannel.Comm));
            }

            return false;
        }

        /// <summary>
        /// General message handler for the client.
        /// Determines the type of the message, then has each type do it's thang.
        /// </summary>
        /// <param name="msg">
        /// </param>
        public void HandleMSG(NetMsg msg)
        {
            LogHandledMessage(msg);

            NetProtocolMsgType msgAckType;
            uint msgID;
            uint seqID;
            NetProtocolMsgType msgType = ReadMsgHeader(msg, out msgID, out msgAckType, out seqID);

            // Until ConnectionVerified runs, every message except VerifyIP is dropped, including
            // acks.
            if (_bClientConnectionVerified == false)
            {
                if (msgType == NetProtocolMsgType.VerifyIP)
                {
                    this.HandleVerifyIP(msg);
                }
                return;
            }

            switch (msgType)
            {
                case NetProtocolMsgType.Undefined:
                default:
                    // Don't know what to do here, so do nothing.
                    break;
                case NetProtocolMsgType.Ack:
                    // Got an ack back from a command, yeayy. Mark the command as complete, progress the UIhwhat
                    HandleAck(msgAckType, seqID, msg);
                    break;
                case NetProtocolMsgType.NAck:
                    // Fuuuu. So the client didn't process the message correctly. Don't know what to do here
                    HandleNAck(msgAckType, seqID, msg);
                    break;
                case NetProtocolMsgType.Ping:
                    this.HandleLastMessageIDReceived(seqID, msg);
                    break;
                case NetProtocolMsgType.VerifyIP:
                    this.SendAck(NetProtocolMsgType.VerifyIP, 0);
                    break;
                case NetProtocolMsgType.GetPlayAs:
					this.HandleGetPlayAs(msgAckType, seqID, msg);
                    break;
                case NetProtocolMsgType.GetFullGameUpdate:
					this.HandleGetFullGameUpdate(msgAckType, seqID, msg);
                    break;
                case NetProtocolMsgType.GoButtonPressed:
					this.HandleGoButton(seqID);
                    break;
                case NetProtocolMsgType.GoButtonCancelled:
					this.HandleGoButtonCancelled();
                    break;
                case NetProtocolMsgType.SwapOOBs:
					this.HandleSwapOOBs(msgAckType, seqID, msg);
                    break;
                case NetProtocolMsgType.ActionButtonPressed:
					this.HandleActionButtonPressed(seqID, msg);
                    break;
                case NetProtocolMsgType.SendReactionMove:
                    this.HandleTFResponseMsg(msg, seqID);
                    break;
                case NetProtocolMsgType.SendLBAConcentrate:
                    this.HandleLBAConcentrateMsg(msg, seqID);
                    break;
                case NetProtocolMsgType.SendPlayAs:
                    break;
                case NetProtocolMsgType.SendFullGameUpdate:
                    break;
                case NetProtocolMsgType.SendResolutionStep:
                    break;
                case NetProtocolMsgType.SendAirSquadrons:
                    break;
                case NetProtocolMsgType.SendBattles:
                    break;
                case NetProtocolMsgType.SendMoreCombatTomorrow:
                    break;
                case NetProtocolMsgType.SendNewTaskForce:
                    break;
            }
        }

		#endregion
        /// <summary>
        /// Handles an Ack received from the client
        /// </summary>
        /// <param name="msg"></param>
		public override void HandleAck(NetProtocolMsgType msgAckd, uint seqID, NetMsg msg)
        {
			// The pending message is cleared only when the ack matches its type. An ack for
			// anything else leaves it pending, and TakeNextStep will resend it.
			if ((msgAckd == this.lastMsgType))
            {
                ClearLastMessage();
				// Round-trip time is logged only for the type being timed and only while the
				// stopwatch runs, so each timing is reported once.
				if (msgTiming == msgAckd)
				{
					if (ackStopwatch.IsRunning == true)
					{
						long delta = ackStopwatch.ElapsedMilliseconds;

						ackStopwatch.Stop();

						string msg2;
						msg2 = "total Send-To-Ack RT for " + msgTiming.ToString() + "(id=" + seqID.ToString() + "): " + delta.ToString() + "ms";

						theApp.logErrorWriteEventWithTime(msg2);
					}
				}
            }
			
            switch (msgAckd)
            {
                case NetProtocolMsgType.SwapOOBs:
                    _heHasOurOOB = true;
                    break;
				case NetProtocolMsgType.SendAirSquadrons:
					// The state must be set before TakeNextStep below, so that the
					// ProcessingResultStep case resumes the resolution step.
					NetState = NetworkServerState.ProcessingResultStep;
					break;
				case NetProtocolMsgType.SendBattles:
					NetState = NetworkServerState.ProcessingResultStep;
					break;
            }

			// The base ack handling runs before TakeNextStep so the state it leaves behind drives
			// the next step.
			base.HandleAck(msgAckd, seqID, msg);
            this.TakeNextStep();
        }

        public override void HandleNAck(NetProtocolMsgType msgAckd, uint seqID, NetMsg msg)
        {
            switch (msgAckd)
            {
                case NetProtocolMsgType.SendResolutionStep:
                    // A refused resolution step puts the client back into waiting for a result
                    // step.
                    this.SendResetState(NetworkClientState.WaitingForResultStep);
                    break;
                case NetProtocolMsgType.SwapOOBs:
                    break;
				case NetProtocolMsgType.SendAirSquadrons:
                    break;
				case NetProtocolMsgType.ActionButtonPressed:
					break;
				case NetProtocolMsgType.SendBattles:
					break;
            }

            base.HandleAck(msgAckd, seqID, msg);
            this.TakeNextStep();
        }

        protected void HandleVerifyIP(NetMsg msg)
        {
			UInt16 ClientMaxGameVersionNumber = 4;

			// If the client sent too few bytes to include its version, it is assumed to support at
			// most version 4.
			if (msg.Length >= (12))  // In case we didn't get all the data we want
			{
				ClientMaxGameVersionNumber = msg.ReadUInt16();
			}

			// We just set the game version number based on client
			theApp.GameVersionToUseForNetwork = System.Math.Min(theApp.HighestSupportedGameVersionNumber, ClientMaxGameVersionNumber);

		// NetworkVersion
			ushort nwv = theApp.GameVersionToUseForNetwork;

			theApp.ConfirmNetConnection(_clientConnected);			
		}

		protected void HandleGetPlayAs(NetProtocolMsgType msgAckd, uint seqID, NetMsg msg)
		{
            ClearLastMessage();

			this.SendPlayAs();
		}

		protected void HandleGetFullGameUpdate(NetProtocolMsgType msgAckd, uint seqID, NetMsg msg)
		{
            ClearLastMessage();
			//Sending the full game state
			theApp.OnServerGotFullGameUpdateRequest();

			//using the ActiveGame which reaches in the gameData for us
			this.SendFullGameUpdate();
		}

		protected void HandleSwapOOBs(NetProtocolMsgType msgAckd, uint seqID, NetMsg msg)
		{
			// The client's OOB is accepted only after both sides have pressed Go. Otherwise the
			// client is sent back to waiting for the host's Go.
			if (NetState != NetworkServerState.WaitingToSwapOOBs)
			{
                // Client thinks we're supposed to be switching OOBs, but we didn't Go yet
				this.SendResetState(NetworkClientState.WaitingForHostGo);
			}
			else
			{
                ClearLastMessage();
			    System.IO.MemoryStream stream = ReadStreamFromMsgWithLength(msg);
                if (theApp.ReplaceOOBWithOOBFromStream(stream, theApp.OtherSide) == true)
                {
                    _weHaveHisOOB = true;

                    // Our own OOB is sent only after the client's OOB loads. TakeNextStep then
                    // waits in SwappingOOBs until both transfers are complete.
                    this.SendAck(NetProtocolMsgType.SwapOOBs, seqID);

                    this.SendSwapOOBs();
                }
                else
                {
                    this.SendNAck(NetProtocolMsgType.SwapOOBs, seqID);
                }
			}
		}

		protected void HandleGoButton(uint seqID)
		{
            ClearLastMessage();
			// Here the client pressed Go first, so the host now waits for its own Go. If the host
			// pressed first, the client's Go completes the pair and the OOB swap starts.
			if (NetState == NetworkServerState.Ready)
			{	// Host hasn't pushed go, client has, so we can set state to
				// WaitingForGo and return
				NetState = NetworkServerState.WaitingForHostGo;
				this.SendAck(NetProtocolMsgType.GoButtonPressed, seqID);
			}
			else if (NetState == NetworkServerState.WaitingForClientGo)
			{
				// This is the client pressing Go in response to the host pushing Go.
				this.SendGoButtonPressed();
			}
			else
			{
				this.SendAck(NetProtocolMsgType.GoButtonPressed, seqID);
                NetState = NetworkServerState.WaitingForHostGo;
			}
		}

		protected void HandleGoButtonCancelled()
		{
            ClearLastMessage();
			// A Go can be withdrawn only while the host has not pressed Go yet. Otherwise a NAck
			// keeps the client committed.
			if (NetState == NetworkServerState.WaitingForHostGo)
			{
				NetState = NetworkServerState.Ready;

				this.SendAck(NetProtocolMsgType.GoButtonCancelled, 0);
			}
			else
			{
				// We likely have the domain service doing something that we don't want to notify
				// the client is undo'able, so don't let go
				this.SendNAck(NetProtocolMsgType.GoButtonCancelled, 0);
			}			
		}

		public void HandleActionButtonPressed(uint seqID, NetMsg msg)
		{
			if ((theApp != null) && (theApp.ActiveGame != null) && (theApp.ActiveGame.CurStep != null))
			{
                // A decision for any step other than the current one is ignored and gets no ack.
                if (theApp.ActiveGame.CurStep.NetSeqID == seqID)
                {
                    ActionDecision curAD = (ActionDecision)msg.ReadByte();
                    // The grid data starts after the header and the one action-decision byte read
                    // above.
                    int headerLength = offsetToMsgData + 1;
                    MemoryStream gridStream = ReadStreamFromMsgWithLength(msg, headerLength);
                    // Grid assignments are applied before the decision so the decision acts on the
                    // client's assignments.
                    theApp.MakeNetGridAssignmetns(gridStream);
                    theApp.NetworkMadeActionDecision(curAD);
                    SendAck(NetProtocolMsgType.ActionButtonPressed, 0);

                    _clientMadeActionDecision = true;

                    // Send the host's AD if they've made it already
                    if (_hostAD != ActionDecision.none)
                    {
                        // This calls Ack and CompleteCurStep
                        SendActionButtonPressed(_hostAD, seqID);
                    }

                }
			}
		}

		public void HandleNegotiateVersionMsg(NetMsg msg, UInt32 seqID)
		{
			MemoryStream stream = ReadStreamFromMsgWithLength(msg);
			BinaryReader streamReader = new System.IO.BinaryReader(stream);

			UInt16 actVer = streamReader.ReadUInt16();
			// The version is taken from the client as sent, without the min against the host's
			// highest version that HandleVerifyIP applies.
			theApp.GameVersionToUseForNetwork = actVer;

			SendAck(NetProtocolMsgType.SendMoreCombatTomorrow, seqID);
		}

		
		public void EnterOrdersMode(bool bOnLoad)
		{
			// Notify the local app it's time to go to Orders mode
			NetState = NetworkServerState.Ready;

			theApp.GotoOrdersModeInNetworkGame(bOnLoad);
		}

		#region Send Message calls
		public override void SendAck(NetProtocolMsgType msgToAck, uint seqID)
		{
			// Acks and NAcks go straight to the connection, bypassing SendMessage and AwaitingAck,
			// so they are never resent.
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

		protected void SendFullGameUpdate()
		{
			_currentGameNode = theApp.ActiveGame;
			
			if (_currentGameNode != null)
			{
				try
				{
					MemoryStream stream = new MemoryStream();
					_currentGameNode.WriteToBinaryStream(stream);
		
					// Embed the timestamp that the game node stamps is being sent at
					MemoryStream buf2 = new MemoryStream();
					System.IO.BinaryWriter tsWriter = new System.IO.BinaryWriter(buf2);
					// Fractional milliseconds are floored. For example, a LastRealTime of 90.5007
					// s is stored as 90500.
					tsOfLastGameNodeUpdate = (uint)(System.Math.Floor(theApp.LastRealTime.TotalMilliseconds));
					tsWriter.Write(tsOfLastGameNodeUpdate);

					// The payload is the 4-byte timestamp followed by the serialized game node.
					// The client has to read them in that order.
					stream.WriteTo(buf2);
		
					NetMsg msg = NewMessage(NetProtocolMsgType.SendFullGameUpdate, NetProtocolMsgType.GetFullGameUpdate, 0);
					msg.Write(buf2.GetBuffer());
		
					NetState = NetworkServerState.SentFullGameUpdate;
					
					SendMessage(msg);
					AwaitingAck();

					stream.Close();
					buf2.Close();
				}
				catch (Exception)
				{
				}
			}
		}

		protected void SendGoButtonPressed()
		{
			// That is, send the Go button pressed message and clear our flags for awaiting OOBs

			ClearOOBSwapFlags();

			NetMsg msg = NewMessage(NetProtocolMsgType.GoButtonPressed, NetProtocolMsgType.GoButtonPressed, 0);

			NetState = NetworkServerState.WaitingToSwapOOBs;
            SendMessage(msg);
			AwaitingAck();

		}

		protected void SendSwapOOBs()
		{
			GameNode gn = theApp.ActiveGame;
            OOB oob = null;

            if (gn != null)
            {
                oob = gn.GetOOB(gn.PlayingSide);
            }
					
			if (oob != null)
			{
				try
				{
					// Write a stream with a prolog of size
					MemoryStream stream = new System.IO.MemoryStream();
					oob.WriteToBinaryStream(stream);
				
					NetMsg msg = CreateMsgFromStreamWithLength(NetProtocolMsgType.SwapOOBs, NetProtocolMsgType.SwapOOBs, 0, stream);
					NetState = NetworkServerState.SwappingOOBs;
					SendMessage(msg);
					AwaitingAck();

					stream.Close();
				}
				catch (Exception)
				{
				}
			}
		}

		public void SendResetState(NetworkClientState desiredClientState)
		{
			MemoryStream ms = new MemoryStream();

			BinaryWriter writer = new System.IO.BinaryWriter(ms);

			if (writer != null)
			{
				writer.Write((UInt16)desiredClientState);

				NetMsg msg = CreateMsgFromStreamWithLength(NetProtocolMsgType.ResetState, NetProtocolMsgType.ResetState, 0, ms);

				// The reset is sent without logging and without AwaitingAck, so it is not resent
				// if lost.
				SendMessage(msg, false);
				ms.Close();
			}
		}

		public uint SendResolutionStep(ResolutionStep resStep)
		{
			uint retVal = 0;

			if (resStep != null)
			{
				try
				{
					// stream gets an object that came from resStep.WriteStuff, so we'll attach a header to it, then send it
					MemoryStream buf = new MemoryStream();
					resStep.WriteToBinaryStream(buf);
					
					// Create the message
					NetMsg msg = CreateMsgFromStreamWithLength(NetProtocolMsgType.SendResolutionStep, NetProtocolMsgType.SendResolutionStep, resStep.NetSeqID, buf);
					retVal = SendMessage(msg);

					AwaitingAck();

					NetState = NetworkServerState.ProcessingResultStep;

                    // Decision tracking is reset for each new step, so decisions from the previous
                    // step cannot complete this one.
                    _clientMadeActionDecision = false;
                    _hostAD = ActionDecision.none;

                    Log.Info("   Send res step " + resStep.ToString() + ":" + resStep.NetSeqID.ToString());
					
					buf.Close();
				}
				catch (Exception)
				{
				}
			}

            // The result is 0 when resStep is null or serialization throws.
            return retVal;
		}

		public void SendAirSquadrons(AirSquadronList asl, uint resStepID)
		{
			MemoryStream buf = new MemoryStream();
			asl.WriteToBinaryStream(buf);
		
			// These are acked as SendResolutionStep with the step's ID. HandleAck then moves to
			// ProcessingResultStep.
			NetMsg msg = CreateMsgFromStreamWithLength(NetProtocolMsgType.SendAirSquadrons, NetProtocolMsgType.SendResolutionStep, resStepID, buf);
			SendMessage(msg);
			AwaitingAck();

			buf.Close();
		}

		public void SendBattles(BattleList battleList, uint resStepID)
		{
			MemoryStream buf = new MemoryStream();
			battleList.WriteToBinaryStream(buf);
			
			NetMsg msg = CreateMsgFromStreamWithLength(NetProtocolMsgType.SendBattles, NetProtocolMsgType.SendResolutionStep, resStepID, buf);
			SendMessage(msg);
			AwaitingAck();

			buf.Close();
		}

		public void SendMoreCombatTomorrow(bool bMoreCombat, uint resID)
		{
			NetMsg msg = NewMessage(NetProtocolMsgType.SendMoreCombatTomorrow, NetProtocolMsgType.Ack, resID);

			if (msg != null)
			{
				msg.Write(bMoreCombat);
				SendMessage(msg);
			}
		}

		public void SendNewTaskforce(TaskForce newTF)
		{
			if (newTF != null)
			{
				try
				{
					MemoryStream buf = new MemoryStream();
					newTF.WriteContainedToStream(buf);
					
					NetMsg msg = CreateMsgFromStreamWithLength(NetProtocolMsgType.SendNewTaskForce, NetProtocolMsgType.SendResolutionStep, newTF.tfID, buf);
					SendMessage(msg);
					AwaitingAck();

					buf.Close();
				}
				catch (Exception)
				{
				}
			}
		}

		protected void SendCheckGameNodeUpdate()
		{
		}

		public void SendSetOrdersMode()
		{
		}

		protected void SendPlayAs()
		{
		    if (theApp != null)
		    {
			NetMsg msg = NewMessage(NetProtocolMsgType.SendPlayAs, NetProtocolMsgType.GetPlayAs, 0);
					msg.Write(theApp.OtherSide.ToString());	//We will just send the data and the client knows what to do with it
					SendMessage(msg);
					AwaitingAck();

			NetState = NetworkServerState.SentPlayAs;
		    }
		}

        protected override void SendActionButtonPressed(ActionDecision ad, UInt32 resSeqID)
        {
            // The state is set before the base send, and the step is marked complete only after
            // the decision has gone out.
            NetState = NetworkServerState.ProcessingResultStep;
            
            base.SendActionButtonPressed(ad, resSeqID);

            theApp.ActiveGame.CurStep.MarkComplete();
        }

        public void HostActionButtonPressed(ActionDecision ad, UInt32 resSeqID)
        {
            ResolutionStep theStep = theApp.ActiveGame.CurStep;
            if(theStep != null)
            {
                // Battle and invasion steps need decisions from both sides. Whichever side decides
                // second triggers the send, and other steps complete at once.
                if (theStep is ResolveASPBattle || theStep is ResolveSurfaceAction || theStep is ResolveInvasion)
                {
                    _hostAD = ad;

                    if (_clientMadeActionDecision == true)
                    {
                        SendActionButtonPressed(_hostAD, theStep.NetSeqID);
                    }
                    else
                    {
                        // The host has decided but the client has not. HandleActionButtonPressed
                        // sends the host's decision when the client's arrives.
                        NetState = NetworkServerState.WaitingForClient;
                    }
                }
                else
                {
                    theStep.MarkComplete();
                }
            }
        }

		public void SendGoButton()
		{
			// If the client already pressed Go, the host's Go starts the OOB swap. Otherwise the
			// host waits for the client's Go.
			if (NetState == NetworkServerState.WaitingForHostGo)
			{
				SendGoButtonPressed();
			}
			else
			{
				NetState = NetworkServerState.WaitingForClientGo;
			}
		}

		public void SendResolutionStepToClient(ResolutionStep resStep)
		{
			SendResolutionStep(resStep);
		}

		public void SendEndOfTurn()
		{
            ClearLastMessage();
			this.SendFullGameUpdate();
		}
		#endregion
		#region termination
        /// <summary>
        /// Asks for a disconnect from the client
        /// Client disconnect will boil up to Network Library, then into our local echo server status,
        /// where it really gets handled.  Other process here is disconnecting the server.
        /// </summary>
        public override void Disconnect()
        {
            if (_clientConnected != null)
            {
                _clientConnected.Disconnect("User Initiated");
            }
            else
            {
                // nothing to do really. Guess we just tell net it's off
                // and drop into local echo
            }

            // The server shuts down even when no client is connected.
            server.Shutdown("User Initiated");
        }

        protected override string CurNetStateAsString()
        {
            return NetState.ToString();
        }

        /// <summary>
        /// Takes an action based on the current state
        /// </summary>
        protected void TakeNextStep()
        {
            // If we've got something we sent that still needs to get there, send it again.
            if (lastMsgSent != null)
            {
                ResendLastMessage();
                return;
            }

            switch (NetState)
            {
                case NetworkServerState.SentFullGameUpdate:
                    LogNetInfo("TakeNextStep calling EnterOrdersMode");
                    // Only the first full game update enters orders mode as a load. Later ones,
                    // such as at end of turn, pass false.
                    this.EnterOrdersMode(_bOnLoad);
                    _bOnLoad = false;
                    break;
                case NetworkServerState.SwappingOOBs:
                    // Resolution starts only once both OOB transfers are complete. A single
                    // completed transfer leaves the state in SwappingOOBs.
                    if (OOBSwapBothComplete == true)
                    {
                        // all done
                        LogNetInfo("TakeNextStep setting state to SendingResultStep and calling EnterNetworkResolutionMode");
                        this.NetState = NetworkServerState.SendingResultStep;
                        theApp.EnterNetworkResolutionMode();
                    }
                    break;
                case NetworkServerState.SendingResultStep:
                    LogNetInfo("TakeNextStep calling ContinueNetworkResolutionMode");
                    theApp.ContinueNetworkResolutionMode();
                    break;
                case NetworkServerState.ProcessingResultStep:
                    LogNetInfo("TakeNextStep calling ResumeResolutionStep");
                    theApp.ResumeResolutionStep();
                    break;
                case NetworkServerState.SendingResultData:
                    LogNetInfo("TakeNextStep doing noting for SendingResultData");
                    break;
                case NetworkServerState.CompletedResultStep:
                    LogNetInfo("TakeNextStep doing noting for CompletedResultStep");
                    break;
                default:
                    LogNetInfo("TakeNextStep default case doing nothing");
                    break;
            }
        }
		#endregion
	}
	

}
