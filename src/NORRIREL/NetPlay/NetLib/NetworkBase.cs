using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace NORRIREL.NetPlay.NetLib
{
    /// <summary>
    /// What NetServer and NetClient share: configuration, log, connections, received
    /// messages and status events. Sockets are non-blocking and serviced in Heartbeat,
    /// so messages and StatusChanged events arrive on the thread that calls Heartbeat,
    /// Connect, Disconnect and Shutdown (the game thread).
    /// </summary>
    public abstract class NetworkBase
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        protected NetConfig m_config;
        protected NetworkLog m_log;
        protected List<NetConn> m_connections = new List<NetConn>();
        private Queue<NetMsg> m_received = new Queue<NetMsg>();

        /// <summary>
        /// Our own address, as shown to the player
        /// </summary>
        public IPAddress _ipa;

        public event EventHandler<NetworkStatusEventArgs> StatusChanged;

        protected NetworkBase(NetConfig config, NetworkLog log)
        {
            m_config = config;
            m_log = (log != null) ? log : new NetworkLog();
            _ipa = FindLocalAddress();
        }

        internal static double Now
        {
            get { return Clock.Elapsed.TotalSeconds; }
        }

        /// <summary>
        /// Services every connection: connects, sends, receives and raises StatusChanged
        /// </summary>
        public virtual void Heartbeat()
        {
            foreach (NetConn conn in m_connections.ToArray())
            {
                conn.Heartbeat(Now);
            }
            m_connections.RemoveAll(c => c.Status == NetConnStatus.Disconnected && !c.Announced);
        }

        /// <summary>
        /// Next received user message, or null
        /// </summary>
        public NetMsg ReadMessage()
        {
            return (m_received.Count > 0) ? m_received.Dequeue() : null;
        }

        public virtual void Shutdown(string reason)
        {
            foreach (NetConn conn in m_connections.ToArray())
            {
                conn.Disconnect(reason);
            }
        }

        internal void Received(NetMsg msg)
        {
            m_received.Enqueue(msg);
        }

        internal void NotifyStatusChange(NetConn conn, NetConnStatus previous, string reason)
        {
            m_log.Info(conn.RemoteEndpoint + ": " + previous.ToString() + " -> " + conn.Status.ToString() + " (" + reason + ")");

            if (StatusChanged != null)
            {
                NetworkStatusEventArgs e = new NetworkStatusEventArgs();
                e.Connection = conn;
                e.PreviousStatus = previous;
                e.Reason = reason;
                StatusChanged(this, e);
            }
        }

        internal virtual void OnTcpConnected(NetConn conn)
        {
        }

        internal abstract void HandleHandshake(NetConn conn, NetHandshakeType type, NetMsg msg);

        internal static NetMsg HandshakeMsg(NetHandshakeType type, string text)
        {
            NetMsg msg = new NetMsg();
            msg.Write((byte)type);
            msg.Write(text);
            return msg;
        }

        /// <summary>
        /// PreferredIPA if it names one address, else the first IPv4 address of an active
        /// adapter that is not in IgnoreIPA
        /// </summary>
        private IPAddress FindLocalAddress()
        {
            IPAddress preferred = m_config.PreferredIPA;
            if (preferred != null && !preferred.Equals(IPAddress.Any) && !preferred.Equals(IPAddress.None) && !preferred.Equals(IPAddress.IPv6Any))
            {
                return preferred;
            }

            try
            {
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                        continue;

                    foreach (UnicastIPAddressInformation ua in ni.GetIPProperties().UnicastAddresses)
                    {
                        if (ua.Address.AddressFamily == AddressFamily.InterNetwork && (m_config.IgnoreIPA == null || !m_config.IgnoreIPA.Contains(ua.Address)))
                        {
                            return ua.Address;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // no adapter information on this platform
            }

            return IPAddress.Loopback;
        }

        /// <summary>
        /// Bit packing into byte buffers (least significant bit first)
        /// </summary>
        public static class BitWriter
        {
            private static readonly BWriter s_writer = new BWriter();

            public static void WriteByte(byte source, int numberOfBits, byte[] destination, int destBitOffset)
            {
                s_writer.WriteByte(source, numberOfBits, destination, destBitOffset);
            }
        }
    }
}
