/*
 * Client end of the TCP link. Connect replaces any earlier server connection with a new NetConn
 * whose connect runs as a task. When that connect completes, OnTcpConnected sends the Connect
 * handshake carrying the application identifier. The server's ConnectResponse is answered with
 * ConnectionEstablished and marks the connection Connected, while a Disconnected handshake drops
 * it with the server's reason.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace NORRIREL.NetPlay.NetLib
{
    /// <summary>
    /// Connects to one NetServer; StatusChanged reports Connecting at once, then
    /// Connected or Disconnected (with the reason) from Heartbeat
    /// </summary>
    public class NetClient : NetworkBase
    {
        private NetConn m_serverConnection;

        public NetClient(NetConfig config, NetworkLog log)
            : base(config, log)
        {
        }

        public NetConn ServerConnection
        {
            get { return m_serverConnection; }
        }

        public NetConnStatus Status
        {
            get { return (m_serverConnection != null) ? m_serverConnection.Status : NetConnStatus.Disconnected; }
        }

        /// <summary>
        /// Starts connecting (an earlier connection is dropped silently)
        /// </summary>
        public void Connect(string host, int port)
        {
            if (m_serverConnection != null)
            {
                // The old connection is closed without the Disconnected handshake and without a
                // status change, so it raises no status event.
                m_serverConnection.Close();
                m_connections.Remove(m_serverConnection);
            }

            Socket socket = null;
            IPEndPoint remote = null;
            Task connecting;
            try
            {
                IPAddress ipa;
                // A literal address connects to that endpoint. Anything else is resolved as a host
                // name by ConnectAsync, leaving remote null until Heartbeat reads the connected
                // socket's endpoint.
                if (IPAddress.TryParse(host, out ipa))
                {
                    remote = new IPEndPoint(ipa, port);
                    socket = new Socket(ipa.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                    connecting = socket.ConnectAsync(remote);
                }
                else
                {
                    socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
                    connecting = socket.ConnectAsync(host, port);
                }
            }
            catch (Exception ex)
            {
                // A failure while creating the socket or starting the connect becomes a faulted
                // task. It is then reported through the normal Heartbeat path as Disconnected with
                // the exception message.
                connecting = Task.FromException(ex);
            }

            m_log.Info("Connecting to " + host + ":" + port.ToString());
            m_serverConnection = new NetConn(this, socket, remote, connecting, true);
            m_connections.Add(m_serverConnection);
            m_serverConnection.SetStatus(NetConnStatus.Connecting, "");
        }

        public bool SendMessage(NetMsg msg, NetChannel channel)
        {
            // Returns false without queuing anything unless the connection is Connected.
            return (Status == NetConnStatus.Connected) && m_serverConnection.Send(NetMsgType.User, msg);
        }

        public void Disconnect(string reason)
        {
            if (m_serverConnection != null)
            {
                m_serverConnection.Disconnect(reason);
            }
        }

        internal override void OnTcpConnected(NetConn conn)
        {
            _ipa = conn.LocalAddress;
            conn.Send(NetMsgType.Handshake, HandshakeMsg(NetHandshakeType.Connect, m_config.ApplicationIdentifier));
        }

        internal override void HandleHandshake(NetConn conn, NetHandshakeType type, NetMsg msg)
        {
            switch (type)
            {
                case NetHandshakeType.ConnectResponse:
                    // A repeated or late ConnectResponse is ignored once the connection has left
                    // Connecting.
                    if (conn.Status == NetConnStatus.Connecting)
                    {
                        m_log.Info("Accepted by " + msg.ReadString());
                        conn.Send(NetMsgType.Handshake, HandshakeMsg(NetHandshakeType.ConnectionEstablished, ""));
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
