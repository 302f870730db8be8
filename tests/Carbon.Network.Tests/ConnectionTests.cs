/*
 * Runs real NetworkManager peers on loopback ports from one test thread and checks connection
 * opening, datagram delivery, closing, timeouts, sharing and slot limits. Peer builds and starts a
 * manager and records the opened, failed and dropped connection events it sees. Pump drives the
 * peers by hand until a condition holds or time runs out, and the tests assert on the recorded
 * events afterwards. Each test uses its own ports and stops every manager it started.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Carbon.Core.IO.Streams;
using Xunit;

namespace Carbon.Network.Tests
{
    public class ConnectionTests
    {
        private sealed class Peer
        {
            public NetworkManager Manager;
            public IPeerDescriptor Descriptor;
            public IProtocolSuite Suite;
            public IConnectionStore Connections => Suite.ConnectionStore;
            public readonly List<IConnection> Opened = new List<IConnection>();
            public readonly List<IConnection> Failed = new List<IConnection>();
            public readonly List<ConnectionDroppedReason> Dropped = new List<ConnectionDroppedReason>();

            public Peer(ushort port, ushort maxPeers = 4)
            {
                Manager = new NetworkManager();
                // The handler is attached before the suite is initialized and started, so the
                // descriptor is kept whichever step reports it. Open passes it on as the identity
                // each side expects.
                Manager.OnNetworkPeerDescriptorChanged += d => Descriptor = d;
                Manager.InitializeCarbonSuite(new NetworkManager.CarbonSuiteSettings { GamePort = port, MaxPeers = maxPeers, LocalPlayOnly = true });
                // Lets this manager build, from received bytes, the TextDatagrams the tests send.
                TextDatagram.RegisterBuilders(Manager.DatagramFactory, DatagramFactory.DefaultBuilder<TextDatagram>);
                Suite = Manager.GetProtocolSuite(Manager.CarbonSuite);
                Connections.OnConnectionOpened += c => Opened.Add(c);
                Connections.OnConnectionFailed += c => Failed.Add(c);
                Connections.OnConnectionDropped += (c, reason) => Dropped.Add(reason);
                Manager.StartNetwork();
            }

            public uint Register(ushort peerPort)
            {
                CarbonEndpoint endpoint = Suite.CreateEndpoint<string, CarbonEndpoint>($"ipv4://127.0.0.1:{peerPort}");
                Assert.True(Suite.EndpointStore.RegisterPeer(endpoint, out uint endpointID));
                return endpointID;
            }
        }

        /// <summary>
        /// Each peer pumps in turn, with a 1 ms sleep between rounds. A timeout ends the loop
        /// silently, so callers assert afterwards, and a done of () =&gt; false pumps for the whole
        /// timeout.
        /// </summary>
        private static void Pump(Func<bool> done, int timeoutMS, params Peer[] peers)
        {
            var clock = Stopwatch.StartNew();
            while (!done() && clock.ElapsedMilliseconds < timeoutMS)
            {
                foreach (var peer in peers)
                    peer.Manager.PumpNetwork();
                Thread.Sleep(1);
            }
        }

        /// <summary>
        /// A opens a connection to B, which hears an Open from an unknown endpoint and accepts.
        /// </summary>
        private static IConnection Open(Peer a, Peer b, ushort bPort)
        {
            // b.Descriptor is the remote identity that A expects and a.Descriptor the local one it
            // presents. The first test later checks both against RemoteIdentity.
            IConnection connection = a.Connections.OpenConnection(a.Register(bPort), 1234, b.Descriptor, a.Descriptor);
            Assert.NotNull(connection);
            Pump(() => a.Opened.Count > 0 && b.Opened.Count > 0, 5000, a, b);
            // Assert.Single returns the only element, so this also checks that the opened event
            // carried the object OpenConnection returned.
            Assert.Same(connection, Assert.Single(a.Opened));
            Assert.Single(b.Opened);
            return connection;
        }

        [Fact]
        public void ConnectionOpensCarriesADatagramAndCloses()
        {
            Peer a = new Peer(21001), b = new Peer(21002);
            // Read as in SilentPeerStallsThenTimesOut: heartbeats every 50 ms, a stall after 4 go
            // unanswered (200 ms), and a timeout after 10 stalls (2 s).
            a.Connections.SetConnectionTimeoutValues(5.0, 50, 4, 10);
            b.Connections.SetConnectionTimeoutValues(5.0, 50, 4, 10);

            IConnection atA = Open(a, b, 21002);
            IConnection atB = b.Opened[0];
            Assert.True(atA.Connected);
            Assert.True(atB.Connected);
            Assert.True(atA.RemoteIdentity.Equals(b.Descriptor));
            Assert.True(atB.RemoteIdentity.Equals(a.Descriptor));

            // Heartbeats flow while both pump.
            Pump(() => false, 400, a, b);
            // A lower bound above zero shows that at least one heartbeat round trip was measured.
            Assert.InRange(atA.AverageLatencySeconds, 1e-6, 0.1);
            Assert.InRange(atA.AverageLossProbability, 0.0, 0.1);

            var received = new List<string>();
            // Inclusive mode passes only the listed types, here TextDatagram alone, to
            // OnDatagramReceived.
            var router = new TypeFilteredDatagramRouter(TypeFilteredDatagramRouter.FilterMode.Inclusive);
            router.AddDatagramType(TextDatagram.DatagramTypeID);
            router.OnDatagramReceived += (from, datagram) => received.Add(((TextDatagram)datagram).Text);
            b.Suite.EndpointStore.AddDatagramHandler(atB.EndpointID, router, "text");
            Assert.True(atA.Send(new TextDatagram { Text = "over the connection" }));
            Pump(() => received.Count > 0, 5000, a, b);
            Assert.Equal(new[] { "over the connection" }, received);

            a.Connections.CloseConnection(atA);
            Pump(() => a.Dropped.Count > 0 && b.Dropped.Count > 0, 5000, a, b);
            // The side that closes reports Normal, and the other side, told by its peer, reports
            // Hangup.
            Assert.Equal(new[] { ConnectionDroppedReason.Hangup }, b.Dropped);
            Assert.Equal(new[] { ConnectionDroppedReason.Normal }, a.Dropped);
            Assert.False(atA.Connected);
            Assert.False(atB.Connected);
            Assert.False(atA.Send(new TextDatagram { Text = "too late" }));

            a.Manager.StopNetwork();
            b.Manager.StopNetwork();
        }

        [Fact]
        public void SilentPeerStallsThenTimesOut()
        {
            Peer a = new Peer(21011), b = new Peer(21012);
            // Stalled after 2 unanswered heartbeats of 50 ms, timed out after 3 such stalls.
            a.Connections.SetConnectionTimeoutValues(5.0, 50, 2, 3);
            IConnection connection = Open(a, b, 21012);
            var states = new List<bool>();
            connection.OnConnectionStateChanged += connected => states.Add(connected);

            // B stops pumping, so A's heartbeats go unanswered.
            var silence = Stopwatch.StartNew();
            // Only A pumps, so B's socket is never read and A gets no replies. With the values
            // above, 3 stalls × 2 heartbeats × 50 ms = 300 ms, which is the lower bound checked
            // next.
            Pump(() => a.Dropped.Count > 0, 5000, a);

            Assert.Equal(new[] { ConnectionDroppedReason.TimedOut }, a.Dropped);
            Assert.InRange(silence.ElapsedMilliseconds, 300, 3000);
            // The handler is attached after the connection opened, so only the drop to false is
            // seen, and it is seen once.
            Assert.Equal(new[] { false }, states);

            a.Manager.StopNetwork();
            b.Manager.StopNetwork();
        }

        [Fact]
        public void OpenTowardsASilentPortFailsAfterTheConnectionTimeout()
        {
            Peer a = new Peer(21021);
            a.Connections.SetConnectionTimeoutValues(0.3, 50, 4, 10);
            var clock = Stopwatch.StartNew();
            // Nothing listens on 21022, and the remote descriptor is null because no peer exists
            // to report one.
            IConnection connection = a.Connections.OpenConnection(a.Register(21022), 1234, null, a.Descriptor);

            Pump(() => a.Failed.Count > 0, 5000, a);

            Assert.Same(connection, Assert.Single(a.Failed));
            // The 300 ms lower bound is the 0.3 s connection timeout set above.
            Assert.InRange(clock.ElapsedMilliseconds, 300, 3000);
            Assert.False(connection.Connected);
            // Here the failed open is reported only through OnConnectionFailed, not as an open or
            // a drop.
            Assert.Empty(a.Opened);
            Assert.Empty(a.Dropped);

            a.Manager.StopNetwork();
        }

        [Fact]
        public void SecondOpenSharesTheConnectionUntilTheLastClose()
        {
            Peer a = new Peer(21031), b = new Peer(21032);
            IConnection first = Open(a, b, 21032);
            IConnection second = a.Connections.OpenConnection(first.EndpointID, 1234, b.Descriptor, a.Descriptor);
            // The same endpoint with 1234 gives back the existing connection object rather than a
            // second one.
            Assert.Same(first, second);

            a.Connections.CloseConnection(first);
            // Pumping after the first close shows that it drops nothing: the connection stays up
            // until every open has a matching close.
            Pump(() => false, 200, a, b);
            Assert.True(second.Connected);
            Assert.Empty(b.Dropped);

            a.Connections.CloseConnection(second);
            Pump(() => b.Dropped.Count > 0, 5000, a, b);
            Assert.Equal(new[] { ConnectionDroppedReason.Hangup }, b.Dropped);
            Assert.False(second.Connected);

            a.Manager.StopNetwork();
            b.Manager.StopNetwork();
        }

        [Fact]
        public void RegisteringAConnectedPeerAgainKeepsTheConnection()
        {
            Peer a = new Peer(21051), b = new Peer(21052);
            IConnection atA = Open(a, b, 21052);
            IConnection atB = b.Opened[0];

            // B's game code registers A itself, beside the endpoint the connection store made.
            uint again = b.Register(21051);
            Pump(() => false, 300, a, b);
            Assert.True(atA.Connected);
            Assert.True(atB.Connected);

            var received = new List<string>();
            var router = new TypeFilteredDatagramRouter(TypeFilteredDatagramRouter.FilterMode.Inclusive);
            router.AddDatagramType(TextDatagram.DatagramTypeID);
            router.OnDatagramReceived += (from, datagram) => received.Add(((TextDatagram)datagram).Text);
            a.Suite.EndpointStore.AddDatagramHandler(atA.EndpointID, router, "text");
            Assert.True(atB.Send(new TextDatagram { Text = "over the connection" }));
            // The second endpoint ID for the same address also delivers to A's handler on the
            // connection's endpoint.
            Assert.True(b.Suite.EndpointStore.SendDatagram(again, new TextDatagram { Text = "to the second ID" }));
            Pump(() => received.Count > 1, 5000, a, b);
            Assert.Equal(new[] { "over the connection", "to the second ID" }, received);
            Assert.Empty(a.Dropped);
            Assert.Empty(b.Dropped);

            a.Manager.StopNetwork();
            b.Manager.StopNetwork();
        }

        [Fact]
        public void OpenWithEverySlotInUseReturnsNull()
        {
            // Three connection slots; the endpoint store has room for four endpoints.
            Peer a = new Peer(21041, maxPeers: 3);
            for (ushort port = 21042; port < 21045; ++port)
                Assert.NotNull(a.Connections.OpenConnection(a.Register(port), 1, null, a.Descriptor));

            // Registering a fourth endpoint still succeeds, so the null comes from the connection
            // slots alone.
            Assert.Null(a.Connections.OpenConnection(a.Register(21045), 1, null, a.Descriptor));

            a.Manager.StopNetwork();
        }
    }
}
