/*
 * Keeps an ordered, acknowledged message stream between two game peers and packs and unpacks a few
 * game messages on top of it. Outgoing messages get a 10-byte header from NewMessage with a rising
 * order number. SendMessage keeps them in _sendMsgList until the peer reports SequenceRecieved for
 * that number. Incoming messages pass through EnqueuMsg, which handles control messages at once
 * and parks the rest in _msgQueue. DequeueMsg releases them strictly in order, reports each one
 * back to the sender and asks for a resend when the next one is late. Transport, acks, timeouts
 * and reconnection are left to virtual methods that subclasses override.
 */
using System;
using System.Collections.Generic;

using System.IO;

using NORRIREL.NetPlay.NetLib;
using NORRIREL.Elements;
using NORRIREL.Engine;
using NORRIREL.NetPlay;

using Microsoft.Xna.Framework;

namespace NORRIREL.NetPlay
{
    /// <summary>
    /// This is the overall class holding networking functionality for the
    /// Warplan Pacific game.  It will hold both the client and the server functionality.  
    /// </summary>
    public class WPPNetBase
    {
        public WPP theApp;

        /// <summary>
        /// Set by AwaitingAck and cleared by HandleAck or HandleNAck.
        /// </summary>
        protected bool _isAwaitingAck;
        /// <summary>
        /// Order number of the last message built by NewMessage; numbering starts at 1 because the
        /// counter is incremented before it is written.
        /// </summary>
        protected uint _lastSentSeqID;
        /// <summary>
        /// Highest order number delivered in sequence by DequeueMsg; EnqueuMsg drops anything at or
        /// below it as already handled.
        /// </summary>
        protected uint _lastRecSeqID;

        /// <summary>
        /// Time of the last in-order delivery or resend request, used by DequeueMsg to decide when
        /// a missing message is overdue.
        /// </summary>
        protected TimeSpan _tsLastDequeuMsg;
        /// <summary>
        /// Stamped by AwaitingAck; HasTimedOut measures the retry timeout from here.
        /// </summary>
        protected TimeSpan _tsLastSendMsg;

        /// <summary>
        /// Five seconds, set in the constructor; shared by the resend-request delay and
        /// HasTimedOut.
        /// </summary>
        protected TimeSpan _retryTimeout;

        protected TimeSpan _netTotalTimeout;

        protected bool _connectionLost;
        /// <summary>
        /// Counted by AttemptToReconnect and reset by OnConnectionEstablished.
        /// </summary>
        protected int _numReconnectAttempts;

        /// <summary>
        /// Received numbered messages keyed by order number, held until every lower number has been
        /// delivered.
        /// </summary>
        protected SortedList<uint, NetMsg> _msgQueue = new SortedList<uint, NetMsg>();

        protected string IntentionalDisconnectReason = "Intentional";

        /// <summary>
        /// Sent numbered messages keyed by order number, kept so ResendRequestedMessage can send
        /// them again until the peer confirms them.
        /// </summary>
        private SortedList<uint, NetMsg> _sendMsgList = new SortedList<uint, NetMsg>();

        #region ctor

        public WPPNetBase()
        {
            _retryTimeout = new TimeSpan(0, 0, 5);

            _isAwaitingAck = false;
        }

        #endregion ctor

        #region protected methods
        /// <summary>
        /// Marks that a reply is pending and starts the timeout clock; without theApp the flag is
        /// set but the time is left unchanged.
        /// </summary>
        protected void AwaitingAck()
        {
            _isAwaitingAck = true;

            if (theApp != null)
            {
                _tsLastSendMsg = theApp.LastRealTime;
            }
        }

        protected virtual NetMsg ReadMessage()
        {
            return null;
        }

        /// <summary>
        /// Sorts an incoming message by the protocol type in its header. RequestResend,
        /// SequenceRecieved and UnableToResend are acted on immediately and never queued. Any other
        /// type is queued under its order number unless that number was already delivered or is
        /// already queued, so duplicates and late copies are dropped. Messages shorter than the
        /// 10-byte header are ignored.
        /// </summary>
        protected virtual void EnqueuMsg(NetMsg msg)
        {
            if (msg != null)
            {
                if (msg.Length >= 10)
                {
                    NetProtocolMsgType protocolType = NetProtocolMsgType.Unknown;
                    NetProtocolMsgType responseMethodType = NetProtocolMsgType.Unknown;
                    uint msgOrder = 0;
                    uint gameSeqNumForMessage = 0;

                    protocolType = ReadMsgHeader(msg, out msgOrder, out responseMethodType, out gameSeqNumForMessage);
                    // ReadMsgHeader leaves the read pointer after the header, so it is rewound for
                    // whoever reads the queued message later.
                    msg.ResetReadPointer();

                    switch (protocolType)
                    {
                        case NetProtocolMsgType.RequestResend:
                            {
                                ResendRequestedMessage(msgOrder);
                            }
                            break;

                        case NetProtocolMsgType.SequenceRecieved:
                            HandleSequenceRecieved(msgOrder);
                            break;

                        case NetProtocolMsgType.UnableToResend:
                            {
                                // The peer no longer has this message, so the receive counter
                                // jumps to it and DequeueMsg stops waiting for it; an older number
                                // is ignored.
                                if (msgOrder > _lastRecSeqID)
                                {
                                    string info = "  !!other couldn't resend (" + msgOrder.ToString() + ")";
                                    Log.Info(info);
                                    _lastRecSeqID = msgOrder;
                                }
                            }
                            break;

                        default:
                            {
                                if (msgOrder > _lastRecSeqID)
                                {
                                    if (!_msgQueue.ContainsKey(msgOrder))
                                        _msgQueue.Add(msgOrder, msg);
                                }
                            }
                            break;
                    }
                }
            }


        }

        /// <summary>
        /// Returns the next message in order or null. Example: with _lastRecSeqID at 4 and messages
        /// 5 and 7 queued, a call returns 5, advances the counter to 5 and sends
        /// SequenceRecieved(5). The next call looks for 6, finds nothing and returns null. Once
        /// five seconds have passed since the last delivery, it requests a resend of 6 and restarts
        /// the clock, so requests repeat at most every five seconds. It needs theApp to be set.
        /// </summary>
        protected virtual NetMsg DequeueMsg()
        {
            NetMsg msg = null;

            if (_msgQueue.Count > 0)
            {
                if (_msgQueue.TryGetValue(_lastRecSeqID + 1, out msg))
                {
                    _lastRecSeqID++;
                    _tsLastDequeuMsg = theApp.LastRealTime;

                    _msgQueue.Remove(_lastRecSeqID);

                    // send ack back!
                    SendSequenceRecieved(_lastRecSeqID);
                }
                else if (theApp.LastRealTime > _tsLastDequeuMsg + _retryTimeout)
                {
                    // Didn't find the message but our timeout has transpired so we need to make
                    // a request for a resend
                    RequestResendOfMessage(_lastRecSeqID + 1);
                    _tsLastDequeuMsg = theApp.LastRealTime;
                    msg = null;
                }
            }

            return msg;
        }
        #endregion protected methods

        #region public properties

        /// <summary>
        /// Compares against the time stamped by AwaitingAck and does not consult _isAwaitingAck. It
        /// stays true on every check after the interval until AwaitingAck runs again, and it is
        /// false while theApp is null.
        /// </summary>
        protected bool HasTimedOut
        {
            get
            {
                bool rc = false;
                if (theApp != null)
                {
                    rc = (theApp.LastRealTime > (_tsLastSendMsg + _retryTimeout));
                }

                return rc;
            }
        }
        #endregion public properties

        #region virtual methods

        #region virtual network methods

        public virtual void OnTimeout()
        {

        }

        /// <summary>
        /// OnTimeout is called on each update for as long as HasTimedOut holds.
        /// </summary>
        public virtual void UpdateNetwork()
        {
            if (HasTimedOut)
            {
                OnTimeout();
            }
        }

        public virtual void HandleNAck(NetProtocolMsgType msgAckd, uint seqID, NetMsg msg)
        {
            _isAwaitingAck = false;
        }

        public virtual void HandleAck(NetProtocolMsgType msgAckd, uint seqID, NetMsg msg)
        {
            _isAwaitingAck = false;
        }

        protected virtual void OnConnectionEstablished()
        {
            _numReconnectAttempts = 0;
        }
        #endregion virtual network methods

        #region virtual connection methods

        protected virtual void Reconnect()
        {
            
        }
        #endregion virtual connection methods

        #region virtual status change methods

        /// <summary>
        /// Allows five reconnect attempts. Example: calls one through five increment the counter,
        /// call Reconnect and return true; the sixth call sets _connectionLost and returns false.
        /// The count only resets through OnConnectionEstablished.
        /// </summary>
        protected virtual bool AttemptToReconnect()
        {
            bool rc = false;
            if (_numReconnectAttempts < 5)
            {
                _numReconnectAttempts++;
                Reconnect();
                rc = true;
            }
            else
            {
                _connectionLost = true;

                rc = false;
            }

            return rc;
        }

        public virtual void Disconnect()
        {
            
        }
        #endregion virtual status change methods
        
        #endregion virtual methods

        #region message helpers

        /// <summary>
        /// Builds an ActionButtonPressed message: the header, one byte for the decision, then the
        /// board's grid assignments as a length-prefixed block. Returns null when there is no
        /// current battle board.
        /// </summary>
        protected NetMsg CreateActionButtonMsg(Location.ActionDecision ad, uint resSeqID)
        {
            BattleBoard bb = theApp.CurrentBattleBoard;

            if (bb != null)
            {
                MemoryStream bStream = bb.GridAssignmentsToMemoryStream();

                // NewMessage consumes an order number here, even if the message is never sent.
                NetMsg msg = NewMessage(NetProtocolMsgType.ActionButtonPressed, NetProtocolMsgType.Ack, resSeqID);

                if (msg != null)
                {
                    msg.Write((byte)ad);
                    AddToMsgFromStreamWithLength(msg, bStream);
                }

                bStream.Close();

                return msg;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Resets both directions of the sequenced stream. After this, NewMessage numbers from 1
        /// again and DequeueMsg waits for message 1.
        /// </summary>
        protected void DumpSendMsgList()
        {
            _sendMsgList.Clear();
            _msgQueue.Clear();

            _lastSentSeqID = 0;
            _lastRecSeqID = 0;
        }

        /// <summary>
        /// In this class the message is only recorded and logged, not transmitted; it returns the
        /// order number read from the header, or 0. Control messages and messages numbered 0 are
        /// not recorded, so they can never be resent. A number already in the list keeps its first
        /// message.
        /// </summary>
        protected virtual uint SendMessage(NetMsg msg, bool bLogMessage)
        {
            uint msgOrder = 0;

            if (msg != null)
            {
                // Only the protocol byte and the 4-byte order number are read, so the message must
                // hold at least a full 10-byte header.
                if (msg.Length >= offsetToMsgData)
                {
                    NetProtocolMsgType protocolType = (NetProtocolMsgType)msg.ReadByte();
                    msgOrder = msg.ReadUInt32();
                    msg.ResetReadPointer();

                    switch (protocolType)
                    {
                        case NetProtocolMsgType.Unknown:
                        case NetProtocolMsgType.RequestResend:
                        case NetProtocolMsgType.UnableToResend:
                        case NetProtocolMsgType.SequenceRecieved:
                            break;

                        default:
                            if ((msgOrder > 0) && (!_sendMsgList.ContainsKey(msgOrder)))
                            {
                                _sendMsgList.Add(msgOrder, msg);

                            }
                            break;
                    }
                }
            }

            if (msg != null)
                LogSentMessage(msg);
            return msgOrder;
        }

        protected virtual uint SendMessage(NetMsg msg)
        {
            return SendMessage(msg, true);
        }

        protected virtual bool SendMessageToConnection(NetMsg msg)
        {
            bool bRC = false;

            return bRC;
        }

        /// <summary>
        /// Confirms delivery of msgOrder so the peer can drop it from its resend list. The type and
        /// number are written twice to fill all four header fields, so the message passes the
        /// receiver's 10-byte length check. It goes straight to the connection without a new order
        /// number, and so is never recorded or resent.
        /// </summary>
        protected void SendSequenceRecieved(uint msgOrder)
        {
            NetMsg msg = new NetMsg();

            // Write the protocol type
            msg.Write((byte)NetProtocolMsgType.SequenceRecieved);
            msg.Write((uint)msgOrder);

            msg.Write((byte)NetProtocolMsgType.SequenceRecieved);
            msg.Write((uint)(msgOrder));

            SendMessageToConnection(msg);
        }

        /// <summary>
        /// Removing an absent key does nothing, so repeated confirmations are harmless.
        /// </summary>
        protected void HandleSequenceRecieved(uint msgOrder)
        {
            _sendMsgList.Remove(msgOrder);
            string info = "   completed (" + msgOrder.ToString() + "), _sendMsgList.count = " + _sendMsgList.Count.ToString();
            Log.Info(info);
        }

        /// <summary>
        /// Sends the stored copy again if it is still in _sendMsgList and returns true. Otherwise
        /// it answers UnableToResend, so the peer's DequeueMsg skips the number instead of waiting
        /// on it. Order number 0 is ignored and returns false.
        /// </summary>
        protected bool ResendRequestedMessage(uint msgOrder)
        {
            bool rc = false;

            if (msgOrder > 0)
            {
                NetMsg msg = null;
                if (_sendMsgList.TryGetValue(msgOrder, out msg))
                {
                    string info = "!!!RESENDING (" + msgOrder.ToString() + ")";
                    Log.Info(info);
                    SendMessageToConnection(msg);
                    rc = true;
                }
                else
                {
                    // Tell them we could not resend
                    msg = new NetMsg();

                    msg.Write((byte)NetProtocolMsgType.UnableToResend);
                    msg.Write((uint)(msgOrder));

                    msg.Write((byte)NetProtocolMsgType.UnableToResend);
                    msg.Write((uint)(msgOrder));

                    string info = "Cannot resend msgOrder = " + msgOrder.ToString();
                    Log.Info(info);

                    SendMessageToConnection(msg);
                }
            }

            return rc;
        }

        /// <summary>
        /// Same unnumbered header layout as SendSequenceRecieved. The peer answers through
        /// ResendRequestedMessage.
        /// </summary>
        protected void RequestResendOfMessage(uint msgOrder)
        {
            NetMsg msg = new NetMsg();

            msg.Write((byte)NetProtocolMsgType.RequestResend);
            msg.Write((uint)(msgOrder));

            msg.Write((byte)NetProtocolMsgType.RequestResend);
            msg.Write((uint)(msgOrder));

            string info = "!!!Requesting resend of msgOrder = " + msgOrder.ToString();
            Log.Info(info);

            SendMessageToConnection(msg);
        }

        protected virtual void SendActionButtonPressed(Location.ActionDecision ad, uint resSeqID)
        {
            NetMsg msg = CreateActionButtonMsg(ad, resSeqID);
            SendMessage(msg);
        }

        /// <summary>
        /// Carries _lastRecSeqID in the header's sequence field so the peer can compare it with
        /// what it has sent.
        /// </summary>
        protected void SendLastMessageIDReceived()
        {
            NetMsg msg = NewMessage(NetProtocolMsgType.LastMsgIDReceived, NetProtocolMsgType.LastMsgIDReceived, _lastRecSeqID);

            SendMessage(msg);
        }

        /// <summary>
        /// Here msgOrder is taken as the last number the peer received and compared with what this
        /// side sent. Example: msgOrder 7 with _lastSentSeqID 10 resends 8, 9 and 10. Otherwise,
        /// when heLastRec, read from the payload, is more than one past _lastRecSeqID, a resend of
        /// the next expected message is requested.
        /// </summary>
        protected void HandleLastMessageIDReceived(uint msgOrder, NetMsg msg)
        {
            uint heLastRec = msg.ReadUInt32();
            string info = "HandlingPing, lastTheyRec/LastWeSent = " + msgOrder.ToString() + "/" + _lastSentSeqID.ToString();
            Log.Info(info);

            if (msgOrder < _lastSentSeqID)
            {
                for (uint i = (msgOrder + 1); i <= _lastSentSeqID; i++)
                {
                    ResendRequestedMessage(i);
                }
            }
            else if (_lastRecSeqID < (heLastRec - 1))
            {
                RequestResendOfMessage(_lastRecSeqID + 1);
            }
        }

        /// <summary>
        /// Header size: protocol byte, 4-byte order number, response-type byte and 4-byte sequence
        /// ID.
        /// </summary>
        protected int offsetToMsgData
        {
            get
            {
                // 1 + 4 + 1 + 4
                return 10;
            }
        }

        /// <summary>
        /// Writes the standard 10-byte header and takes the next order number, so every message
        /// built here is numbered and resendable. seqID is a game-level value carried separately
        /// from the order number.
        /// </summary>
        protected NetMsg NewMessage(NetProtocolMsgType protocolType, 
            NetProtocolMsgType responseType, uint seqID)
        {
            NetMsg msg = new NetMsg();

            _lastSentSeqID++;

            // Write the protocol type
            msg.Write((byte)protocolType);
            msg.Write(_lastSentSeqID);
            msg.Write((byte)responseType);
            msg.Write((uint)seqID);

            return msg;
        }

        /// <summary>
        /// Layout after the header is an Int64 length followed by the stream's buffer. GetBuffer
        /// returns the whole underlying array, which can be longer than Length, so the prefix tells
        /// readers how many bytes are real.
        /// </summary>
        protected NetMsg CreateMsgFromStreamWithLength(NetProtocolMsgType protocolID, 
            NetProtocolMsgType responseType, uint seqID, MemoryStream stream)
        {
            NetMsg msg = NewMessage(protocolID, responseType, seqID);

            Int64 length = stream.Length;

            msg.Write(length);
            msg.Write(stream.GetBuffer());

            return msg;
        }

        protected void AddToMsgFromStreamWithLength(NetMsg msg, MemoryStream stream)
        {
            Int64 length = stream.Length;
            msg.Write(length);
            msg.Write(stream.GetBuffer());

        }

        /// <summary>
        /// Reads the four header fields and leaves the read pointer just past them; callers rewind
        /// with ResetReadPointer. A message shorter than 10 bytes yields Unknown and zeros without
        /// being read.
        /// </summary>
        protected NetProtocolMsgType ReadMsgHeader(NetMsg msg, out uint msgOrder, out NetProtocolMsgType respType, out uint gameSeqID)
        {
            if (msg.Length >= offsetToMsgData)
            {
                // we have a msg
                NetProtocolMsgType protocolID = (NetProtocolMsgType)msg.ReadByte();
                msgOrder = msg.ReadUInt32();
                respType = (NetProtocolMsgType)msg.ReadByte();
                gameSeqID = msg.ReadUInt32();

                return protocolID;
            }
            else
            {
                respType = NetProtocolMsgType.Unknown;
                msgOrder = 0;
                gameSeqID = 0;

                return NetProtocolMsgType.Unknown;
            }
        }

        /// <summary>
        /// Reads the length field and returns a stream over the payload that starts 18 bytes in:
        /// the 10-byte header plus the 8-byte length. The returned stream does not move the
        /// message's own read pointer.
        /// </summary>
        protected MemoryStream ReadStreamFromMsgWithLength(NetMsg msg)
        {
            Int64 length = msg.ReadInt32(64);

            MemoryStream stream = CreateBoundedStream(msg.ToArray(), offsetToMsgData+8, length);

            return stream;
        }

        /// <summary>
        /// Returns an empty stream instead of throwing when the range does not fit the array.
        /// Example: a 30-byte array, offset 18 and length 20 fails because 20 &gt; 12. Readers of
        /// the empty stream then hit EndOfStreamException, which the handlers below turn into a
        /// NAck.
        /// </summary>
        private MemoryStream CreateBoundedStream(byte[] data, int offset, Int64 length)
        {
            if ((data == null) || (offset < 0) || (offset > data.Length) || (length < 0) || (length > data.Length - offset))
            {
                return new MemoryStream(new byte[0]);
            }

            return new MemoryStream(data, offset, (int)length);
        }

        /// <summary>
        /// Same as the overload above, but the caller gives the offset of the 8-byte length field
        /// instead of assuming the standard header.
        /// </summary>
        protected MemoryStream ReadStreamFromMsgWithLength(NetMsg msg, int offsetToLength)
        {
            Int64 length = msg.ReadInt32(64);

            MemoryStream stream = CreateBoundedStream(msg.ToArray(), offsetToLength + 8, length);

            return stream;
        }

        /// <summary>
        /// Uses a shorter layout with no response-type field and no order number from NewMessage:
        /// protocol byte, Int32 seqID, Int64 length, then the buffer. _lastSentSeqID is not
        /// advanced.
        /// </summary>
        protected NetMsg CreateMsgFromStreamWithLength(byte protocolID, int seqID, MemoryStream stream)
        {
            NetMsg msg = new NetMsg();

            Int64 length = stream.Length;
            msg.Write(protocolID);
            msg.Write(seqID);
            msg.Write(length);
            msg.Write(stream.GetBuffer());

            return msg;
        }

        /// <summary>
        /// Reads four bytes from wherever the read pointer currently is.
        /// </summary>
        protected int ReadSeqIDFromMsg(NetMsg msg)
        {
            int seqID = msg.ReadInt32();

            return seqID;
        }
        #endregion message helpers


        #region Extended Message Function
        /// <summary>
        /// Counts LBA concentrate messages sent; carried as the header sequence ID.
        /// </summary>
        uint LBAConcSeqIDSent;   
        /// <summary>
        /// Highest LBA concentrate sequence ID applied, so a repeated message is acknowledged but
        /// not applied twice.
        /// </summary>
        uint LBAConcSeqIDRec;

        /// <summary>
        /// Nothing is sent for a null or empty stream. The stream is closed after sending, so
        /// callers must not reuse it.
        /// </summary>
        public void SendLBAConcentrateMsg(MemoryStream LBAConcentrateStream)
        {
            if (LBAConcentrateStream != null)
            {
                if (LBAConcentrateStream.Length > 0)
                {
                    LBAConcSeqIDSent++;
                    NetMsg msg = CreateMsgFromStreamWithLength(
                        NetProtocolMsgType.SendLBAConcentrate, NetProtocolMsgType.Ack,
                        LBAConcSeqIDSent,
                        LBAConcentrateStream);
                    SendMessage(msg);
                    LBAConcentrateStream.Close();
                }
            }
        }

        /// <summary>
        /// Payload is a destination location ID followed by pairs of source ID and count, ended by
        /// a source ID of 0. Example: dest 12, then (3, 4), (7, 2), 0 moves 4 airplanes from
        /// location 3 and 2 from location 7, raising location 12's LBAConcentrate by 6. Success is
        /// set once the location list is found. An unknown destination or an old seqID is therefore
        /// still acknowledged, and only a truncated payload causes a NAck.
        /// </summary>
        public void HandleLBAConcentrateMsg(NetMsg msg, uint seqID)
        {
            bool bSuccess = false;
            MemoryStream theStream = ReadStreamFromMsgWithLength(msg);
            BinaryReader br = new BinaryReader(theStream);

            try
            {
                if ((br != null) && (theApp != null) && (theApp.ActiveGame != null))
                {
                    ushort destID = br.ReadUInt16();
                    LocationList locationList = theApp.ActiveGame.GetLocationList();
                    if (locationList != null)
                    {
                        Location destLoc = null;
                        Location srcLoc = null;
                        ushort numConc = 0;
                        ushort srcID = 0;

                        Element e = locationList.FindID(destID);

                        if (e is Location)
                            destLoc = e as Location;

                        bSuccess = true;

                        // Pairs with an unknown source or zero count are read and skipped; the
                        // loop ends only on a zero ID or on end of stream.
                        if ((destLoc != null) && (seqID > LBAConcSeqIDRec))
                        {
                            LBAConcSeqIDRec = seqID;
                            srcID = br.ReadUInt16();

                            while (srcID > 0) 
                            {
                                numConc = br.ReadUInt16();

                                srcLoc = null;
                                e = locationList.FindID(srcID);
                                if (e is Location)
                                    srcLoc = e as Location;

                                if ((srcLoc != null) && (numConc > 0))
                                {
                                    srcLoc.Airplanes -= numConc;
                                    destLoc.LBAConcentrate += numConc;
                                }
                                srcID = br.ReadUInt16();
                            }
                        }
                    }

                }
            }
            catch (EndOfStreamException)
            {
                bSuccess = false;
            }

            if (bSuccess)
            {
                SendAck(NetProtocolMsgType.SendLBAConcentrate, seqID);
            }
            else
            {
                SendNAck(NetProtocolMsgType.SendLBAConcentrate, seqID);
            }
        }

        /// <summary>
        /// Sends the task force ID and its destination's ID as 16-bit values; the task force ID
        /// doubles as the header sequence ID.
        /// </summary>
        public void SendTFResponseMsg(TaskForce tf)
        {
            MemoryStream theStream = new MemoryStream();
            BinaryWriter bw = new BinaryWriter(theStream);

            bw.Write((UInt16)tf.tfID);
            bw.Write((UInt16)tf.destination.ID);

            NetMsg msg = CreateMsgFromStreamWithLength(
                NetProtocolMsgType.SendReactionMove, NetProtocolMsgType.Ack,
                tf.tfID,
                theStream);
            SendMessage(msg);
            theStream.Close();
        }

        /// <summary>
        /// Acknowledges only when both the destination location and the task force exist. The task
        /// force is looked up in the order of battle of the side that owns the destination element.
        /// On success it sets the reaction destination and performs the move.
        /// </summary>
        public void HandleTFResponseMsg(NetMsg msg, uint seqID)
        {
            bool bSuccess = false;
            MemoryStream theStream = ReadStreamFromMsgWithLength(msg);
            BinaryReader br = new BinaryReader(theStream);

            try
            {
                if ((br != null) && (theApp != null) && (theApp.ActiveGame != null))
                {
                    ushort tfID = br.ReadUInt16();
                    ushort destID = br.ReadUInt16();

                    LocationList locationList = theApp.ActiveGame.GetLocationList();
                    if (locationList != null)
                    {
                        Location destLoc = null;
                        TaskForce theTF = null;
                        
                        Element e = locationList.FindID(destID);

                        if (e is Location)
                            destLoc = e as Location;

                        OOB oob = (e != null) ? theApp.ActiveGame.GetOOB(e.side) : null;
                        if (oob != null)
                        {
                            theTF = oob.FindTFID(tfID);
                            if ((theTF != null) && (destLoc != null))
                            {
                                theTF.ReactionDestination = destLoc;
                                theTF.DoReactionMove();
                                bSuccess = true;
                            }
                        }
                    }

                }
            }
            catch (EndOfStreamException)
            {
                bSuccess = false;
            }

            if (bSuccess)
            {
                SendAck(NetProtocolMsgType.SendReactionMove, seqID);
            }
            else
            {
                SendNAck(NetProtocolMsgType.SendReactionMove, seqID);
            }
        }
        #endregion Exended Message Function

        #region Virtual Send/Recv Messages
        public virtual void SendAck(NetProtocolMsgType msgToAck, uint seqID)
        {

        }

        public virtual void SendNAck(NetProtocolMsgType msgToNAck, uint seqID)
        {

        }
        #endregion Virtutal Send/Recv Message

        #region event handlers
        public event EventHandler<WPPNetStatusEventArgs> NetStatusChanged;

        /// <summary>
        /// Raised only when someone is subscribed; a null argument is replaced with one saying this
        /// side is neither client nor server.
        /// </summary>
        protected virtual void NotifyStatusChange(WPPNetStatusEventArgs e)
        {
            if (NetStatusChanged != null)
            {
                if (e == null)
                {
                    e = new WPPNetStatusEventArgs();

                    e.ClientState = NetworkClientState.NotAClient;
                    e.ServerState = NetworkServerState.NotAServer;
                }

                NetStatusChanged(this, e);
            }
        }
        #endregion event handlers

        #region other Helper functions
        protected NetworkLog Log;

        /// <summary>
        /// Must run before any logging here except LogNetInfo, since the other methods call
        /// Log.Info without a null check. Whether a file is written follows theApp's WriteNetLog
        /// setting.
        /// </summary>
        protected NetworkLog CreateLog()
        {
            Log = new NetworkLog();
            Log.IgnoreTypes = NetworkLogEntryTypes.None;
            Log.IsOutputToFileEnabled = theApp.WriteNetLog;
            Log.OutputFileName = "WPPNetLog.html";

            return Log;
        }

        /// <summary>
        /// Logs the order number, both header types, game sequence ID, current state and length,
        /// then rewinds the read pointer so the message can still be sent or read.
        /// </summary>
        protected void LogSentMessage(NetMsg msg)
        {
            NetProtocolMsgType msgReceivedType;
            uint msgOrder;
            uint gameSeqForMsg;
            NetProtocolMsgType msgToExecuteTypeRec = ReadMsgHeader(msg, out msgOrder, out msgReceivedType, out gameSeqForMsg);
            msg.ResetReadPointer();
            string info = "(" + msgOrder.ToString() + ") SENT: ";
            info += msgToExecuteTypeRec.ToString();
            info += ":";
            info += msgReceivedType.ToString();
            info += ":";
            info += gameSeqForMsg.ToString();
            info += ", NetState = ";
            info += CurNetStateAsString();
            info += ".  Msg length : ";
            info += msg.Length.ToString();
            Log.Info(info);            
        }

        protected void LogHandledMessage(NetMsg msg)
        {
            string info = "   handled : ";
            NetProtocolMsgType msgReceivedType;
            uint msgOrder;
            uint gameSeqForMsg;
            NetProtocolMsgType msgToExecuteTypeRec = ReadMsgHeader(msg, out msgOrder, out msgReceivedType, out gameSeqForMsg);
            msg.ResetReadPointer();
            info += msgToExecuteTypeRec.ToString();
            info += ":";
            info += msgReceivedType.ToString();
            info += ":";
            info += gameSeqForMsg.ToString();
            info += ", NetState = ";
            info += CurNetStateAsString();
            info = info + " : (" + msgOrder.ToString() + ")";
            Log.Info(info);
        }

        virtual protected string CurNetStateAsString()
        {
            return "unk";
        }

        public void LogNetInfo(string msg)
        {
            if (Log != null)
            {
                Log.Info(msg);
            }
        }

        /// <summary>
        /// Together these flags track an exchange of order-of-battle data between the two sides;
        /// OOBSwapBothComplete is true only after both are set.
        /// </summary>
        protected bool _heHasOurOOB;
        protected bool _weHaveHisOOB;

        protected void ClearOOBSwapFlags()
        {
            _heHasOurOOB = false;
            _weHaveHisOOB = false;
        }

        protected bool OOBSwapBothComplete
        {
            get
            {
                return (_weHaveHisOOB && _heHasOurOOB);
            }
        }
        #endregion other helper functions
    }
}
