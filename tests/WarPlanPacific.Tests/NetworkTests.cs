/*
 * Runs a host and a client over the loopback address in one process and steps both by calling
 * UpdateNetwork in a polling loop, as the game loop would. Each test takes a free port, pumps the
 * peers until a condition holds or ten seconds pass, then checks the logged client states, the
 * server state and the panel on top of the current state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using NORRIREL;
using NORRIREL.Engine;
using NORRIREL.NetPlay;
using Xunit;

namespace WarPlanPacific.Tests
{
    /// <summary>Host (WPPNetServer) and client (WPPNetClient) over 127.0.0.1 only, their
    /// UpdateNetwork called by hand as the game loop calls it.</summary>
    [Collection("Game")]
    public class NetworkTests
    {
        private readonly GameFixture _fx;

        public NetworkTests(GameFixture fx)
        {
            _fx = fx;
        }

        /// <summary>A loopback port nothing listens on (any more).</summary>
        private static int FreeLoopbackPort()
        {
            // Port 0 lets the OS pick an unused port; it is read back and the listener stopped
            // before returning.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// Each round updates every peer, then tests the condition, then sleeps 5 ms; true as soon
        /// as it holds, false after 10 seconds.
        /// </summary>
        private static bool PumpUntil(Func<bool> done, params WPPNetBase[] peers)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < 10000)
            {
                foreach (WPPNetBase peer in peers)
                    peer.UpdateNetwork();
                if (done())
                    return true;
                Thread.Sleep(5);
            }
            return false;
        }

        /// <summary>The panel on top of the current screen's stack (State keeps it protected).</summary>
        private Panel TopPanel()
        {
            // A renamed field makes GetField return null and the next line throw.
            FieldInfo f = typeof(State).GetField("_MenuStack", BindingFlags.NonPublic | BindingFlags.Instance);
            Stack<Panel> stack = (Stack<Panel>)f.GetValue(_fx.Game.CurrentState());
            // An empty stack gives null, so the "is" checks in the wait conditions stay false.
            return (stack.Count > 0) ? stack.Peek() : null;
        }

        [Fact]
        public void HostAcceptsClientAndTheyExchangeMessages()
        {
            int port = FreeLoopbackPort();
            // The test builds its own host, so the prompt's NetServer is set to it by hand before
            // HandleYes.
            WPPNetServer host = new WPPNetServer(_fx.Game, IPAddress.Loopback, port);
            WPPNetClient client = new WPPNetClient(_fx.Game);
            List<NetworkClientState> states = new List<NetworkClientState>();
            client.NetStatusChanged += (s, e) => states.Add(e.ClientState);
            try
            {
                // the client connects and sends VerifyIP; the host asks its player
                client.Connect("127.0.0.1", port);
                Assert.True(PumpUntil(() => TopPanel() is VerifyNetJoin, host, client));
                VerifyNetJoin ask = (VerifyNetJoin)TopPanel();
                Assert.Equal(IPAddress.Loopback, ask.conn.RemoteEndpoint.Address);

                // Yes, as the click would (this host is not the game's WPP.NetServer)
                ask.NetServer = host;
                ask.HandleYes();
                Assert.True(PumpUntil(() => client.NetState == NetworkClientState.WaitingForPlayAs, host, client));
                Assert.True(PumpUntil(() => host.NetState == NetworkServerState.SentPlayAs, host));
                // Events must arrive exactly in this order; an extra, missing or repeated client
                // state fails the comparison.
                Assert.Equal(new[] { NetworkClientState.Connecting, NetworkClientState.Validating, NetworkClientState.IPAccepted, NetworkClientState.WaitingForPlayAs }, states);
            }
            finally
            {
                // Both peers are disconnected even when an assertion fails, before the next test
                // runs.
                client.Disconnect();
                host.Disconnect();
            }
        }

        [Fact]
        public void JoiningAClosedPortEndsInLostConnection()
        {
            int port = FreeLoopbackPort();
            // The game's own client is used, so its failure reaches WPP, which resets
            // ClientNetState and opens OtherNetDisconnected.
            WPPNetClient client = _fx.Game.NetClient;
            List<NetworkClientState> states = new List<NetworkClientState>();
            client.NetStatusChanged += (s, e) => states.Add(e.ClientState);

            client.Connect("127.0.0.1", port);
            Assert.True(PumpUntil(() => states.Contains(NetworkClientState.Disconnected), client));

            // refused, retried, given up; the game tells its player and lets go of the client
            Assert.Contains(NetworkClientState.Reconnecting, states);
            Assert.Contains(NetworkClientState.Failed, states);
            Assert.Equal(NetworkClientState.NotAClient, _fx.Game.ClientNetState);
            Assert.IsType<OtherNetDisconnected>(TopPanel());
            // The message is closed so the stack is left as it was.
            _fx.Game.CurrentState().CloseStackedPanel();
        }
    }
}
