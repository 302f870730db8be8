/*
 * Tests the NetworkManager's Carbon suite over local UDP. It covers datagram exchange in both
 * directions without loss, duplication or reordering, freeing of ports on stop, the descriptor
 * reported on start, unsolicited contact from an unregistered sender, the datagram factory's
 * handling of an unknown type, restart, and survival after a failed send and a malformed packet.
 * StartPeer brings up a manager on a port with TextDatagram registered, and RegisterPeer links it
 * to another port and collects the text it receives. Pump, imported from Peers, is called with a
 * stop condition, a time limit in milliseconds and the managers to drive.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Carbon.Core.IO.Streams;
using Xunit;
using static Carbon.Network.Tests.Peers;

namespace Carbon.Network.Tests
{
    public class NetworkManagerTests
    {
        private static NetworkManager StartPeer(ushort port, Action<IPeerDescriptor> onDescriptor = null)
        {
            var manager = new NetworkManager();
            // A null onDescriptor adds no handler.
            if (onDescriptor != null)
                manager.OnNetworkPeerDescriptorChanged += d => onDescriptor(d);
            manager.InitializeCarbonSuite(new NetworkManager.CarbonSuiteSettings { GamePort = port, MaxPeers = 4, LocalPlayOnly = true });
            TextDatagram.RegisterBuilders(manager.DatagramFactory, DatagramFactory.DefaultBuilder<TextDatagram>);
            manager.StartNetwork();
            return manager;
        }

        /// <summary>
        /// Registers the peer at the given port and collects the text of the datagrams it sends.
        /// </summary>
        private static uint RegisterPeer(NetworkManager manager, ushort peerPort, List<string> received)
        {
            IProtocolSuite suite = manager.GetProtocolSuite(manager.CarbonSuite);
            CarbonEndpoint peer = suite.CreateEndpoint<string, CarbonEndpoint>($"ipv4://127.0.0.1:{peerPort}");
            // Registration must succeed; the endpoint ID it returns is both the key for the
            // handler and the target for SendDatagram.
            Assert.True(suite.EndpointStore.RegisterPeer(peer, out uint endpointID));

            // The inclusive router passes only TextDatagram, so no other datagram type ever
            // reaches received.
            var router = new TypeFilteredDatagramRouter(TypeFilteredDatagramRouter.FilterMode.Inclusive);
            router.AddDatagramType(TextDatagram.DatagramTypeID);
            router.OnDatagramReceived += (from, datagram) => received.Add(((TextDatagram)datagram).Text);
            suite.EndpointStore.AddDatagramHandler(endpointID, router, "text");
            return endpointID;
        }

        [Fact]
        public void TwoPeersExchangeDatagramsOnceAndInOrder()
        {
            NetworkManager a = StartPeer(20101), b = StartPeer(20102);
            var receivedByA = new List<string>();
            var receivedByB = new List<string>();
            uint bAtA = RegisterPeer(a, 20102, receivedByA);
            uint aAtB = RegisterPeer(b, 20101, receivedByB);

            // Lengths rise on one side and fall on the other: A sends a0 up to a5 followed by 185
            // x characters, and B sends b0 with 150 y characters down to b5 with 25.
            var fromA = Enumerable.Range(0, 6).Select(i => "a" + i + new string('x', i * 37)).ToList();
            var fromB = Enumerable.Range(0, 6).Select(i => "b" + i + new string('y', 150 - i * 25)).ToList();
            foreach (var text in fromA)
                Assert.True(a.GetProtocolSuite(a.CarbonSuite).EndpointStore.SendDatagram(bAtA, new TextDatagram { Text = text }));
            foreach (var text in fromB)
                Assert.True(b.GetProtocolSuite(b.CarbonSuite).EndpointStore.SendDatagram(aAtB, new TextDatagram { Text = text }));

            // Waits at most 5 seconds for every datagram in both directions.
            Pump(() => receivedByA.Count >= fromB.Count && receivedByB.Count >= fromA.Count, 5000, a, b);
            // A little more pumping, so a datagram delivered twice would show.
            Pump(() => false, 200, a, b);

            // Comparing whole lists checks count, content and order, so a lost, repeated or
            // reordered datagram fails here.
            Assert.Equal(fromA, receivedByB);
            Assert.Equal(fromB, receivedByA);

            a.StopNetwork();
            b.StopNetwork();

            // Stopping closed the sockets, so their ports can be bound again.
            using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                socket.Bind(new IPEndPoint(IPAddress.Loopback, 20101));
        }

        [Fact]
        public void StartingReportsTheLocalDescriptorWithTheGamePort()
        {
            IPeerDescriptor reported = null;
            // Nothing is pumped before the assert, so the descriptor must be reported during
            // StartPeer itself.
            NetworkManager manager = StartPeer(20103, d => reported = d);

            var descriptor = Assert.IsType<CarbonPeerDescriptor>(reported);
            // The local IPv4 endpoints must include the loopback endpoint on the game port.
            Assert.Contains(descriptor.LocalIPv4Endpoints, e => e.Endpoint.Equals(new IPEndPoint(IPAddress.Loopback, 20103)));

            manager.StopNetwork();
        }

        [Fact]
        public void DatagramFromAnUnregisteredPeerIsReportedAsUnsolicitedContact()
        {
            NetworkManager a = StartPeer(20104), b = StartPeer(20105);
            // Only A registers B and B never registers A, so A's datagrams reach B from an unknown
            // sender.
            uint bAtA = RegisterPeer(a, 20105, new List<string>());
            IEndpoint contact = null;
            Datagram contactDatagram = null;
            // The event hands over both the sender's endpoint and the already parsed datagram.
            b.GetProtocolSuite(b.CarbonSuite).EndpointStore.OnUnsolicitedContact += (from, datagram) => { contact = from; contactDatagram = datagram; };

            a.GetProtocolSuite(a.CarbonSuite).EndpointStore.SendDatagram(bAtA, new TextDatagram { Text = "hello" });
            Pump(() => contact != null, 5000, a, b);

            // The reported sender is A's own game port, 20104.
            Assert.Equal(new IPEndPoint(IPAddress.Loopback, 20104), ((CarbonEndpoint)contact).Endpoint);
            Assert.Equal("hello", ((TextDatagram)contactDatagram).Text);

            a.StopNetwork();
            b.StopNetwork();
        }

        [Fact]
        public void FactoryDrainsAnUnknownDatagramAndDatesTheOnesItBuilds()
        {
            var manager = new NetworkManager();
            // The network is never started; this test only uses the datagram factory.
            manager.InitializeCarbonSuite(new NetworkManager.CarbonSuiteSettings { GamePort = 20106, MaxPeers = 4, LocalPlayOnly = true });
            TextDatagram.RegisterBuilders(manager.DatagramFactory, DatagramFactory.DefaultBuilder<TextDatagram>);
            var stream = new MemoryStream();
            var writer = new BinaryStreamWriter(stream);
            // Writes an invalid type ID followed by ten bytes of body.
            writer.Write(DatagramFactory.kInvalidDatagramType);
            writer.Write(new byte[10]);
            stream.Position = 0;
            var reader = new BinaryStreamReader(stream);

            Assert.Null(manager.DatagramFactory.BuildDatagram(reader));
            // Building from the stream gives null and consumes the rest of the stream, body
            // included, so nothing is left to be misread as another datagram.
            Assert.Equal(0, reader.BytesAvailable);
            // A datagram built by type ID reports a lifetime between zero and one minute, so it is
            // stamped when it is built.
            Assert.InRange(manager.DatagramFactory.BuildDatagram(TextDatagram.DatagramTypeID).LifetimeToDate, TimeSpan.Zero, TimeSpan.FromMinutes(1));
        }

        [Fact]
        public void RestartedPeersExchangeDatagramsAgain()
        {
            NetworkManager a = StartPeer(20106), b = StartPeer(20107);
            var receivedByB = new List<string>();
            // The endpoint ID and handlers registered here are reused after the restart without
            // registering again.
            uint bAtA = RegisterPeer(a, 20107, new List<string>());
            RegisterPeer(b, 20106, receivedByB);
            var storeA = a.GetProtocolSuite(a.CarbonSuite).EndpointStore;

            Assert.True(storeA.SendDatagram(bAtA, new TextDatagram { Text = "before" }));
            Pump(() => receivedByB.Count >= 1, 5000, a, b);
            a.StopNetwork();
            b.StopNetwork();
            // Restarting reuses the same managers, their endpoint stores and B's collecting list.
            a.StartNetwork();
            b.StartNetwork();
            Assert.True(storeA.SendDatagram(bAtA, new TextDatagram { Text = "after" }));
            Pump(() => receivedByB.Count >= 2, 5000, a, b);

            // Both texts arrive exactly once and in order, one from each run.
            Assert.Equal(new[] { "before", "after" }, receivedByB);
            a.StopNetwork();
            b.StopNetwork();
        }

        [Fact]
        public void HostSocketOutlivesAFailedSendAndAStrayPacket()
        {
            NetworkManager a = StartPeer(20108), b = StartPeer(20109);
            var receivedByB = new List<string>();
            uint bAtA = RegisterPeer(a, 20109, new List<string>());
            RegisterPeer(b, 20108, receivedByB);
            var storeA = a.GetProtocolSuite(a.CarbonSuite).EndpointStore;

            // Nothing can be sent to port 0: the host socket's send fails.
            storeA.SendDatagram(RegisterPeer(a, 0, new List<string>()), new TextDatagram { Text = "nowhere" });
            // A datagram of another protocol fails to parse at B.
            using (var stray = new UdpClient())
                stray.Send(new byte[] { 1 }, 1, new IPEndPoint(IPAddress.Loopback, 20109));

            // Both host sockets must still work after the failed send and the stray byte.
            Assert.True(storeA.SendDatagram(bAtA, new TextDatagram { Text = "hello" }));
            Pump(() => receivedByB.Count >= 1, 5000, a, b);

            // Only hello arrives, which shows the stray byte was not delivered as text.
            Assert.Equal(new[] { "hello" }, receivedByB);
            a.StopNetwork();
            b.StopNetwork();
        }
    }
}
