/*
 * Owns one socket and moves a connection through Connecting, Connected and Disconnected, driven by
 * repeated Heartbeat calls. Outgoing frames are queued and written with non-blocking sends that
 * may stop part way through a frame. Incoming bytes collect in a growing buffer that is cut into
 * whole frames: user messages and handshakes go to the owner, and pings are answered here. A
 * connection not Connected by the deadline is dropped, and a Connected one pings every two seconds
 * to keep a smoothed round trip time.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace NORRIREL.NetPlay.NetLib
{
    /// <summary>
    /// One TCP connection. Each frame on the stream is a 32-bit little-endian length,
    /// a NetMsgType byte and the payload.
    /// </summary>
    public class NetConn
    {
        private const double HandshakeTimeout = 15.0;
        private const double PingInterval = 2.0;
        /// <summary>
        /// A length field below 1 (no room for the type byte) or above 256 MiB is treated as
        /// corrupt and drops the connection.
        /// </summary>
        private const int MaxFrameLength = 256 * 1024 * 1024;

        private readonly NetworkBase m_owner;
        private Socket m_socket;
        private Task m_connecting;
        private IPEndPoint m_remoteEndpoint;
        private NetConnStatus m_status = NetConnStatus.Disconnected;
        /// <summary>
        /// Server connections start unannounced, so clients that never finish the handshake raise
        /// no status events.
        /// </summary>
        private bool m_announced;
        /// <summary>
        /// Absolute time on the NetworkBase.Now clock by which both the TCP connect and the
        /// handshake must finish.
        /// </summary>
        private double m_deadline;

        private double m_nextPing;
        private double m_pingSentAt;
        private uint m_pingID;
        private float m_averageRoundtripTime;

        private Queue<byte[]> m_outgoing = new Queue<byte[]>();
        /// <summary>
        /// Bytes of the frame at the head of m_outgoing already written; a partial send resumes
        /// from here.
        /// </summary>
        private int m_outOffset;
        private byte[] m_inBuf = new byte[8192];
        private int m_inCount;

        /// <summary>
        /// A connection accepted by a server (socket connected, status Connecting until the
        /// handshake completes) or being made by a client (connecting is the pending connect)
        /// </summary>
        internal NetConn(NetworkBase owner, Socket socket, IPEndPoint remote, Task connecting, bool announce)
        {
            m_owner = owner;
            m_socket = socket;
            m_remoteEndpoint = remote;
            m_connecting = connecting;
            m_announced = announce;
            m_deadline = NetworkBase.Now + HandshakeTimeout;

            // A server-accepted socket is already connected, so it is set up here. A client socket
            // is set up in Heartbeat once the connect task completes.
            if (connecting == null)
            {
                m_socket.Blocking = false;
                m_socket.NoDelay = true;
                m_status = NetConnStatus.Connecting;
            }
        }

        #region public properties
        public IPEndPoint RemoteEndpoint
        {
            get { return m_remoteEndpoint; }
            internal set { m_remoteEndpoint = value; }
        }

        public NetConnStatus Status
        {
            get { return m_status; }
        }

        /// <summary>
        /// Smoothed round trip time in seconds
        /// </summary>
        public float AverageRoundtripTime
        {
            get { return m_averageRoundtripTime; }
        }
        #endregion public properties

        /// <summary>
        /// True once the owner has reported this connection through StatusChanged
        /// </summary>
        internal bool Announced
        {
            get { return m_announced; }
        }

        internal IPAddress LocalAddress
        {
            get { return (m_socket != null) ? ((IPEndPoint)m_socket.LocalEndPoint).Address : null; }
        }

        /// <summary>
        /// Tells the other end why (it receives the reason), then closes
        /// </summary>
        public void Disconnect(string reason)
        {
            // While the connect is still pending there is nobody to tell, so the connection is
            // only dropped.
            if (m_socket != null && m_connecting == null)
            {
                Send(NetMsgType.Handshake, NetworkBase.HandshakeMsg(NetHandshakeType.Disconnected, reason));
                try
                {
                    // Blocking mode with a 2 second timeout lets Flush push out the Disconnected
                    // frame and anything queued before it. A timeout or error is ignored and the
                    // drop goes ahead.
                    m_socket.Blocking = true;
                    m_socket.SendTimeout = 2000;
                    Flush();
                }
                catch (Exception)
                {
                }
            }
            Drop(reason);
        }

        internal void SetStatus(NetConnStatus status, string reason)
        {
            if (m_status != status)
            {
                NetConnStatus previous = m_status;
                m_status = status;
                // Reaching Connected announces the connection for good, so its later drop is
                // reported. Earlier changes on an unannounced connection stay silent.
                m_announced |= (status == NetConnStatus.Connected);

                if (m_announced)
                {
                    m_owner.NotifyStatusChange(this, previous, reason);
                }
            }
        }

        /// <summary>
        /// Closes without telling the other end
        /// </summary>
        internal void Close()
        {
            if (m_socket != null)
            {
                try
                {
                    if (m_socket.Connected)
                    {
                        // unread data would turn the close into a reset
                        while (m_socket.Available > 0 && m_socket.Receive(m_inBuf, SocketFlags.None) > 0)
                        {
                        }
                        m_socket.Shutdown(SocketShutdown.Both);
                    }
                }
                catch (Exception)
                {
                }
                m_socket.Close();
                // The other methods test for a null socket to see that the connection is closed; a
                // second Close leaves the socket alone.
                m_socket = null;
            }
            m_connecting = null;
            m_outgoing.Clear();
            m_outOffset = 0;
            m_inCount = 0;
        }

        internal void Drop(string reason)
        {
            Close();
            SetStatus(NetConnStatus.Disconnected, reason);
        }

        /// <summary>
        /// Queues a frame and sends what the socket takes now; the rest goes out in Heartbeat
        /// </summary>
        internal bool Send(NetMsgType type, NetMsg msg)
        {
            if (m_socket == null || m_connecting != null)
                return false;

            byte[] body = msg.ToArray();
            // The length field counts the type byte plus the body, so a 10-byte body gives a
            // 15-byte frame whose length field holds 11.
            byte[] frame = new byte[5 + body.Length];
            BinaryPrimitives.WriteInt32LittleEndian(frame, 1 + body.Length);
            frame[4] = (byte)type;
            Buffer.BlockCopy(body, 0, frame, 5, body.Length);
            m_outgoing.Enqueue(frame);

            // The flush result is not checked here; any part the socket does not take stays queued
            // for Heartbeat's Flush.
            Flush();
            return true;
        }

        private SocketError Flush()
        {
            while (m_outgoing.Count > 0)
            {
                byte[] frame = m_outgoing.Peek();
                SocketError err;
                int sent = m_socket.Send(frame, m_outOffset, frame.Length - m_outOffset, SocketFlags.None, out err);
                if (err != SocketError.Success)
                {
                    // WouldBlock means the socket buffer is full. The frame stays at the head,
                    // m_outOffset keeps its progress, and the next call carries on.
                    return (err == SocketError.WouldBlock) ? SocketError.Success : err;
                }

                m_outOffset += sent;
                if (m_outOffset == frame.Length)
                {
                    m_outgoing.Dequeue();
                    m_outOffset = 0;
                }
            }
            return SocketError.Success;
        }

        internal void Heartbeat(double now)
        {
            try
            {
                if (m_connecting != null)
                {
                    if (!m_connecting.IsCompleted)
                    {
                        if (now > m_deadline)
                            Drop("Timed out");
                        return;
                    }
                    if (m_connecting.IsFaulted || m_connecting.IsCanceled)
                    {
                        // The AggregateException is unwrapped so the reason shown is the socket
                        // error's own message.
                        Exception ex = (m_connecting.Exception != null) ? m_connecting.Exception.GetBaseException() : null;
                        Drop((ex != null) ? ex.Message : "Connect failed");
                        return;
                    }

                    m_connecting = null;
                    // The endpoint is read here because a connect by host name starts without one.
                    m_remoteEndpoint = (IPEndPoint)m_socket.RemoteEndPoint;
                    m_socket.Blocking = false;
                    m_socket.NoDelay = true;
                    m_owner.OnTcpConnected(this);
                }

                if (m_socket == null)
                    return;

                // Only a connection not yet Connected times out. After that, a lost link is
                // detected by socket errors and the remote-close check in Receive.
                if (m_status != NetConnStatus.Connected && now > m_deadline)
                {
                    Drop("Timed out");
                    return;
                }

                SocketError err = Flush();
                if (err != SocketError.Success)
                {
                    Drop(err.ToString());
                    return;
                }

                Receive();

                if (m_socket != null && m_status == NetConnStatus.Connected && now >= m_nextPing)
                {
                    m_nextPing = now + PingInterval;
                    m_pingSentAt = now;
                    NetMsg ping = new NetMsg();
                    ping.Write((byte)0);
                    // Only the latest ping ID is remembered, so a pong for an older ping is not
                    // used for timing.
                    ping.Write(++m_pingID);
                    Send(NetMsgType.PingPong, ping);
                }
            }
            catch (SocketException ex)
            {
                Drop(ex.Message);
            }
        }

        private void Receive()
        {
            ParseFrames();
            while (m_socket != null && m_socket.Available > 0)
            {
                // The buffer doubles when full, so a large frame is held in one piece until it has
                // arrived whole.
                if (m_inCount == m_inBuf.Length)
                {
                    Array.Resize(ref m_inBuf, m_inBuf.Length * 2);
                }

                SocketError err;
                int n = m_socket.Receive(m_inBuf, m_inCount, m_inBuf.Length - m_inCount, SocketFlags.None, out err);
                if (err == SocketError.WouldBlock)
                    break;
                if (err != SocketError.Success)
                {
                    Drop(err.ToString());
                    return;
                }
                if (n == 0)
                    break;

                m_inCount += n;
                ParseFrames();
            }

            // A socket that is readable with no bytes available means the remote end has closed.
            if (m_socket != null && m_socket.Poll(0, SelectMode.SelectRead) && m_socket.Available == 0)
            {
                Drop("Connection closed by remote host");
            }
        }

        private void ParseFrames()
        {
            int pos = 0;
            // Dispatch can drop the connection, so the loop stops as soon as the socket is gone.
            while (m_socket != null && m_inCount - pos >= 4)
            {
                int length = BinaryPrimitives.ReadInt32LittleEndian(new ReadOnlySpan<byte>(m_inBuf, pos, 4));
                if (length < 1 || length > MaxFrameLength)
                {
                    Drop("Invalid data received");
                    return;
                }
                // An incomplete frame waits for more bytes. With 6 bytes buffered and a length of
                // 3, the 7 bytes needed are not there yet.
                if (m_inCount - pos - 4 < length)
                    break;

                NetMsgType type = (NetMsgType)m_inBuf[pos + 4];
                NetMsg msg = new NetMsg(m_inBuf, pos + 5, length - 1);
                pos += 4 + length;
                Dispatch(type, msg);
            }

            // Consumed frames are removed by moving the leftover bytes to the start of the buffer.
            if (m_socket != null && pos > 0)
            {
                Buffer.BlockCopy(m_inBuf, pos, m_inBuf, 0, m_inCount - pos);
                m_inCount -= pos;
            }
        }

        private void Dispatch(NetMsgType type, NetMsg msg)
        {
            switch (type)
            {
                case NetMsgType.User:
                    // User messages that arrive before the handshake completes are discarded.
                    if (m_status == NetConnStatus.Connected)
                    {
                        m_owner.Received(msg);
                    }
                    break;

                case NetMsgType.Handshake:
                    m_owner.HandleHandshake(this, (NetHandshakeType)msg.ReadByte(), msg);
                    break;

                case NetMsgType.PingPong:
                    // A ping (first byte 0) is echoed back with its ID as a pong (first byte 1).
                    if (msg.ReadByte() == 0)
                    {
                        NetMsg pong = new NetMsg();
                        pong.Write((byte)1);
                        pong.Write(msg.ReadUInt32());
                        Send(NetMsgType.PingPong, pong);
                    }
                    else if (msg.ReadUInt32() == m_pingID)
                    {
                        float rtt = (float)(NetworkBase.Now - m_pingSentAt);
                        // The first sample is taken as is, and later ones are weighted 30 percent.
                        // An average of 0.1 s and a new 0.2 s sample give 0.13 s.
                        m_averageRoundtripTime = (m_averageRoundtripTime <= 0) ? rtt : (m_averageRoundtripTime * 0.7f + rtt * 0.3f);
                    }
                    break;
            }
        }
    }
}
