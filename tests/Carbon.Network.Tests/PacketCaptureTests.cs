/*
 * Starts two peers on fixed loopback ports with game-traffic capture on. Each peer registers the
 * other with a handler that collects TextDatagram texts, then A sends four texts and B sends one.
 * After both networks stop, ReadCapture parses each peer's pcap file into CapturedPacket records.
 * The test checks A's file against A's transport counters and the expected addresses and ports,
 * then checks that B's file shows the same payloads from the other direction. Pump, imported from
 * Peers, is given a stop condition, a limit in milliseconds and the managers to drive.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Carbon.Core.IO.Streams;
using Carbon.Network;
using Xunit;
using static Carbon.Network.Tests.Peers;

namespace Carbon.Network.Tests
{
    public class PacketCaptureTests
    {
        /// <summary>
        /// One parsed record: the direction taken from the cooked header's packet type, the IPv4
        /// addresses, the UDP ports and the UDP payload bytes.
        /// </summary>
        private sealed class CapturedPacket
        {
            public bool Inbound;
            public IPAddress Source;
            public IPAddress Destination;
            public int SourcePort;
            public int DestinationPort;
            public byte[] Payload;
        }

        // Reads a classic pcap file of Linux cooked records holding IPv4 UDP packets,
        // checking the headers' lengths on the way.
        private static List<CapturedPacket> ReadCapture(string file)
        {
            byte[] data = File.ReadAllBytes(file);
            // The magic is read in this machine's byte order, so the file must be written in the
            // host's order with microsecond timestamps. Offsets 4 and 6 hold format version 2.4,
            // and offset 20 holds the link type, where 113 is the Linux cooked header.
            Assert.Equal(0xa1b2c3d4u, BitConverter.ToUInt32(data, 0));
            Assert.Equal(2, BitConverter.ToUInt16(data, 4));
            Assert.Equal(4, BitConverter.ToUInt16(data, 6));
            Assert.Equal(113u, BitConverter.ToUInt32(data, 20));

            var packets = new List<CapturedPacket>();
            // Records start after the 24-byte global header. Each record has a 16-byte header
            // whose words at +8 and +12 are the captured and original lengths, asserted equal so
            // that no packet was cut short.
            int offset = 24;
            while (offset < data.Length)
            {
                int length = (int)BitConverter.ToUInt32(data, offset + 8);
                Assert.Equal(length, (int)BitConverter.ToUInt32(data, offset + 12));
                var record = new ReadOnlySpan<byte>(data, offset + 16, length);
                // The offset moves past the record header and data before parsing, so each pass
                // consumes exactly one record until the end of the file.
                offset += 16 + length;

                // In the 16-byte cooked header, the first word is the packet type (0 for packets
                // addressed to this host, 4 for packets it sent) and the word at 14 is the
                // protocol; the IPv4 header begins at 16.
                ushort packetType = BinaryPrimitives.ReadUInt16BigEndian(record);
                ushort etherType = BinaryPrimitives.ReadUInt16BigEndian(record.Slice(14));
                var ip = record.Slice(16);
                var packet = new CapturedPacket { Inbound = packetType == 0 };
                Assert.True(packetType == 0 || packetType == 4);

                Assert.Equal(0x0800, etherType);
                // 0x45 means IPv4 with a 20-byte header and no options, which is why UDP starts at
                // ip.Slice(20). The total-length field must equal what is left, so there is no
                // trailing padding, and protocol 17 is UDP.
                Assert.Equal(0x45, ip[0]);
                Assert.Equal(ip.Length, BinaryPrimitives.ReadUInt16BigEndian(ip.Slice(2)));
                Assert.Equal(17, ip[9]);
                packet.Source = new IPAddress(ip.Slice(12, 4));
                packet.Destination = new IPAddress(ip.Slice(16, 4));
                ReadOnlySpan<byte> udp = ip.Slice(20);

                packet.SourcePort = BinaryPrimitives.ReadUInt16BigEndian(udp);
                packet.DestinationPort = BinaryPrimitives.ReadUInt16BigEndian(udp.Slice(2));
                // The UDP length covers its 8-byte header plus the payload, so a 20-byte payload
                // gives 28.
                Assert.Equal(udp.Length, BinaryPrimitives.ReadUInt16BigEndian(udp.Slice(4)));
                packet.Payload = udp.Slice(8).ToArray();
                packets.Add(packet);
            }
            return packets;
        }

        private static NetworkManager StartPeer(ushort port, string captureFile)
        {
            var manager = new NetworkManager();
            manager.InitializeCarbonSuite(new NetworkManager.CarbonSuiteSettings
            {
                GamePort = port, MaxPeers = 4, LocalPlayOnly = true,
                CaptureGameTraffic = true, NetworkPcapFile = captureFile,
            });
            TextDatagram.RegisterBuilders(manager.DatagramFactory, DatagramFactory.DefaultBuilder<TextDatagram>);
            manager.StartNetwork();
            return manager;
        }

        private static uint RegisterPeer(NetworkManager manager, ushort peerPort, List<string> received, out CarbonEndpoint peer)
        {
            IProtocolSuite suite = manager.GetProtocolSuite(manager.CarbonSuite);
            peer = suite.CreateEndpoint<string, CarbonEndpoint>($"ipv4://127.0.0.1:{peerPort}");
            Assert.True(suite.EndpointStore.RegisterPeer(peer, out uint endpointID));

            var router = new TypeFilteredDatagramRouter(TypeFilteredDatagramRouter.FilterMode.Inclusive);
            router.AddDatagramType(TextDatagram.DatagramTypeID);
            router.OnDatagramReceived += (from, datagram) => received.Add(((TextDatagram)datagram).Text);
            suite.EndpointStore.AddDatagramHandler(endpointID, router, "text");
            return endpointID;
        }

        /// <summary>
        /// Searches for the UTF-8 bytes of the text anywhere in the payload, because the datagram
        /// framing around the text isn't parsed here.
        /// </summary>
        private static bool Contains(byte[] payload, string text)
        {
            return payload.AsSpan().IndexOf(Encoding.UTF8.GetBytes(text)) >= 0;
        }

        [Fact]
        public void CaptureListsTheUDPPacketsBothPeersSentAndReceived()
        {
            // A fresh directory for each run keeps its capture files apart from any other run's;
            // the directory is deleted only if every assertion passes.
            string directory = Path.Combine(Path.GetTempPath(), $"carbon-capture-{Guid.NewGuid():N}");
            string fileA = Path.Combine(directory, "a.pcap"), fileB = Path.Combine(directory, "b.pcap");
            NetworkManager a = StartPeer(23101, fileA), b = StartPeer(23102, fileB);
            var receivedByA = new List<string>();
            var receivedByB = new List<string>();
            uint bAtA = RegisterPeer(a, 23102, receivedByA, out CarbonEndpoint peerB);
            uint aAtB = RegisterPeer(b, 23101, receivedByB, out _);

            var fromA = Enumerable.Range(0, 4).Select(i => $"capture-a{i}").ToList();
            foreach (var text in fromA)
                a.GetProtocolSuite(a.CarbonSuite).EndpointStore.SendDatagram(bAtA, new TextDatagram { Text = text });
            b.GetProtocolSuite(b.CarbonSuite).EndpointStore.SendDatagram(aAtB, new TextDatagram { Text = "capture-b" });
            // Runs both peers until B holds all four of A's texts and A holds B's one.
            Pump(() => receivedByB.Count >= fromA.Count && receivedByA.Count >= 1, 5000, a, b);
            // B alone reads the last of A's packets; what B sends meanwhile stays unread at A.
            Pump(() => false, 100, b);

            // The transport's counts of datagrams A sent to B and received from B are read here,
            // then compared with the outbound and inbound records in A's file.
            a.GetProtocolSuite(a.CarbonSuite).Transport.QueryStatus(peerB, out _, out _, out int sentByA, out int receivedFromB);
            a.StopNetwork();
            b.StopNetwork();
            Assert.Equal(fromA, receivedByB);

            var capturedA = ReadCapture(fileA);
            var capturedB = ReadCapture(fileB);
            // Packet type 4 marks what A sent, which is all traffic towards B; packet type 0 marks
            // what A received.
            var aToB = capturedA.Where(p => !p.Inbound).ToList();
            var bToA = capturedA.Where(p => p.Inbound).ToList();

            // A's file holds every packet A sent and received, from its port to B's and back.
            Assert.Equal(sentByA, aToB.Count);
            Assert.Equal(receivedFromB, bToA.Count);
            Assert.All(aToB, p => Assert.Equal((IPAddress.Loopback, 23101, IPAddress.Loopback, 23102), (p.Source, p.SourcePort, p.Destination, p.DestinationPort)));
            Assert.All(bToA, p => Assert.Equal((IPAddress.Loopback, 23102, IPAddress.Loopback, 23101), (p.Source, p.SourcePort, p.Destination, p.DestinationPort)));
            Assert.All(fromA, text => Assert.Contains(aToB, p => Contains(p.Payload, text)));
            Assert.Contains(bToA, p => Contains(p.Payload, "capture-b"));

            // B's file holds the same packets seen from the other side.
            Assert.Equal(aToB.Select(p => p.Payload), capturedB.Where(p => p.Inbound).Select(p => p.Payload));
            // Because B pumped last, A's outbound payloads must match B's inbound ones in full and
            // in order. B's outbound list may be longer than what A read, so only its first
            // bToA.Count payloads are compared.
            Assert.Equal(bToA.Select(p => p.Payload), capturedB.Where(p => !p.Inbound).Select(p => p.Payload).Take(bToA.Count));
            Directory.Delete(directory, true);
        }
    }
}
