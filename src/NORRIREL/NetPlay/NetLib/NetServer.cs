/*
 * Server end of the TCP link. The constructor binds a TcpListener, and each Heartbeat accepts
 * waiting sockets as unannounced Connecting connections before running the base heartbeat. A
 * client's Connect handshake is checked for the identifier, then for capacity, and answered with
 * ConnectResponse carrying the server name. The client's ConnectionEstablished reply then marks it
 * Connected.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace NORRIREL.NetPlay.NetLib
{
    /// <summary>
    /// Listens on NetConfig.Port (on PreferredIPA, or all local addresses) from the moment
    /// it is created, and accepts clients with the same application identifier
    /// </summary>
    public class NetServer : NetworkBase
    {
        private TcpListener m_listener;

        public NetServer(NetConfig config, NetworkLog log)
            : base(config, log)
        {
            IPAddress bindTo = config.PreferredIPA;
            // None is treated like null, so both fall back to every local address.
            if (bindTo == null || bindTo.Equals(IPAddress.None))
            {
                bindTo = IPAddress.Any;
            }

            // If binding the preferred address fails, a second attempt uses Any. When both fail,
            // m_listener stays null and nothing is accepted.
            foreach (IPAddress ipa in new IPAddress[] { bindTo, IPAddress.Any })
            {
                try
                {
                    m_listener = new TcpListener(ipa, config.Port);
                    if (!OperatingSystem.IsWindows())
                    {
                        // lets a new host reuse the port at once after the last game
                        m_listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    }
                    m_listener.Start();
                    m_log.Info(config.ServerName + " listening on " + m_listener.LocalEndpoint.ToString() + ", address " + _ipa.ToString());
                    return;
                }
                catch (SocketException ex)
                {
                    m_log.Error("Cannot listen on " + ipa.ToString() + ":" + config.Port.ToString() + ": " + ex.Message);
                    m_listener = null;
                }
            }
        }

        public override void Heartbeat()
        {
            try
            {
                // Pending is checked first so AcceptSocket does not block the heartbeat.
                while (m_listener != null && m_listener.Pending())
                {
                    Socket socket = m_listener.AcceptSocket();
                    // connecting is null because the socket is already connected, and announce is
                    // false so no status event is raised before the handshake completes.
                    m_connections.Add(new NetConn(this, socket, (IPEndPoint)socket.RemoteEndPoint, null, false));
                }
            }
            catch (SocketException ex)
            {
                m_log.Error("Accept failed: " + ex.Message);
            }

            base.Heartbeat();
        }

        public bool SendMessage(NetMsg msg, NetConn conn, NetChannel channel)
        {
            // Contains rejects a connection not in this server's list, such as one removed when a
            // returning client replaced it.
            return (conn != null) && (conn.Status == NetConnStatus.Connected) && m_connections.Contains(conn) && conn.Send(NetMsgType.User, msg);
        }

        public override void Shutdown(string reason)
        {
            if (m_listener != null)
            {
                m_listener.Stop();
                m_listener = null;
            }
            base.Shutdown(reason);
        }

        internal override void HandleHandshake(NetConn conn, NetHandshakeType type, NetMsg msg)
        {
            switch (type)
            {
                case NetHandshakeType.Connect:
                    if (msg.ReadString() != m_config.ApplicationIdentifier)
                    {
                        // Disconnect sends the reason before closing, so the client learns why it
                        // was refused.
                        conn.Disconnect("Wrong application identifier");
                    }
                    else if (m_connections.FindAll(c => c.Status == NetConnStatus.Connected).Count >= m_config.MaximumConnections)
                    {
                        // Only Connected connections count toward the limit: with 32 Connected, a
                        // further client is refused, while clients still handshaking are not
                        // counted.
                        conn.Disconnect("Server full");
                    }
                    else
                    {
                        conn.Send(NetMsgType.Handshake, HandshakeMsg(NetHandshakeType.ConnectResponse, m_config.ServerName));
                    }
                    break;

                case NetHandshakeType.ConnectionEstablished:
                    if (conn.Status == NetConnStatus.Connecting)
                    {
                        // A host coming back takes over its earlier connection's endpoint,
                        // so the game recognises it as the same client
                        NetConn earlier = m_connections.Find(c => c != conn && c.Announced && c.RemoteEndpoint.Address.Equals(conn.RemoteEndpoint.Address));
                        // The earlier connection is matched by address only, with any port, among
                        // announced ones. It is then closed without a status change.
                        if (earlier != null)
                        {
                            conn.RemoteEndpoint = earlier.RemoteEndpoint;
                            earlier.Close();
                            m_connections.Remove(earlier);
                        }
                        conn.SetStatus(NetConnStatus.Connected, "");
                    }
                    break;

                case NetHandshakeType.Disconnected:
                    conn.Drop(msg.ReadString());
                    break;
            }
        }
    }
}
