using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Carbon.Network;
using Xunit;

namespace Carbon.Network.Tests
{
    public class PacketCaptureTests
    {
        private sealed class CapturedPacket
        {
            public bool Inbound;
            public IPAddress Source;
            public IPAddress Destination;
            public int SourcePort;
            public int DestinationPort;
            public byte[] Payload;
        }

        // Reads a classic pcap file of Linux cooked records holding IPv4 or IPv6 UDP packets,
        // checking the headers' lengths on the way.
        private static List<CapturedPacket> ReadCapture(string file)
        {
            byte[] data = File.ReadAllBytes(file);
            Assert.Equal(0xa1b2c3d4u, BitConverter.ToUInt32(data, 0));
            Assert.Equal(2, BitConverter.ToUInt16(data, 4));
            Assert.Equal(4, BitConverter.ToUInt16(data, 6));
            Assert.Equal(113u, BitConverter.ToUInt32(data, 20));

            var packets = new List<CapturedPacket>();
            int offset = 24;
            while (offset < data.Length)
            {
                int length = (int)BitConverter.ToUInt32(data, offset + 8);
                Assert.Equal(length, (int)BitConverter.ToUInt32(data, offset + 12));
                var record = new ReadOnlySpan<byte>(data, offset + 16, length);
                offset += 16 + length;

                ushort packetType = BinaryPrimitives.ReadUInt16BigEndian(record);
                ushort etherType = BinaryPrimitives.ReadUInt16BigEndian(record.Slice(14));
                var ip = record.Slice(16);
                var packet = new CapturedPacket { Inbound = packetType == 0 };
                Assert.True(packetType == 0 || packetType == 4);

                ReadOnlySpan<byte> udp;
                if (etherType == 0x0800)
                {
                    Assert.Equal(0x45, ip[0]);
                    Assert.Equal(ip.Length, BinaryPrimitives.ReadUInt16BigEndian(ip.Slice(2)));
                    Assert.Equal(17, ip[9]);
                    packet.Source = new IPAddress(ip.Slice(12, 4));
                    packet.Destination = new IPAddress(ip.Slice(16, 4));
                    udp = ip.Slice(20);
                }
                else
                {
                    Assert.Equal(0x86dd, etherType);
                    Assert.Equal(0x60, ip[0]);
                    Assert.Equal(ip.Length - 40, BinaryPrimitives.ReadUInt16BigEndian(ip.Slice(4)));
                    Assert.Equal(17, ip[6]);
                    packet.Source = new IPAddress(ip.Slice(8, 16));
                    packet.Destination = new IPAddress(ip.Slice(24, 16));
                    udp = ip.Slice(40);
                }

                packet.SourcePort = BinaryPrimitives.ReadUInt16BigEndian(udp);
                packet.DestinationPort = BinaryPrimitives.ReadUInt16BigEndian(udp.Slice(2));
                Assert.Equal(udp.Length, BinaryPrimitives.ReadUInt16BigEndian(udp.Slice(4)));
                packet.Payload = udp.Slice(8).ToArray();
                packets.Add(packet);
            }
            return packets;
        }

        [Fact]
        public void CaptureWritesIPv6RecordsInBothDirections()
        {
            string file = Path.Combine(Path.GetTempPath(), $"carbon-capture-{Guid.NewGuid():N}", "ipv6.pcap");
            var local = new IPEndPoint(IPAddress.IPv6Loopback, 43100);
            var remote = new IPEndPoint(IPAddress.Parse("fe80::1"), 43101);

            var pcap = new Pcap();
            pcap.StartCapture(file);
            pcap.LogUDP(local, remote, new byte[] { 1, 2, 3, 9 }, 3, false);
            pcap.LogUDP(remote, local, new byte[] { 4, 5 }, 2, true);
            pcap.StopCapture();

            var packets = ReadCapture(file);
            Assert.Equal(2, packets.Count);
            Assert.False(packets[0].Inbound);
            Assert.Equal(IPAddress.IPv6Loopback, packets[0].Source);
            Assert.Equal(43101, packets[0].DestinationPort);
            Assert.Equal(new byte[] { 1, 2, 3 }, packets[0].Payload);
            Assert.True(packets[1].Inbound);
            Assert.Equal(43101, packets[1].SourcePort);
            Assert.Equal(new byte[] { 4, 5 }, packets[1].Payload);
            Directory.Delete(Path.GetDirectoryName(file), true);
        }
    }
}
