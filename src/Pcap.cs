/*
 * Wraps each UDP payload it is handed in cooked-capture, IPv4 and UDP headers that it builds
 * itself, with valid checksums, and appends the result as one pcap record. StartCapture creates
 * the file and writes the global header. LogUDP writes and flushes one record and needs a capture
 * to have been started. StopCapture closes the writer and does nothing when no capture is open.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace Carbon.Network
{
    /// <summary>
    /// Writes UDP datagrams to a classic pcap file (Linux cooked capture link type, so each record
    /// tells whether it came in or went out), readable by tcpdump and tshark.
    /// </summary>
    public sealed class Pcap
    {
        /// <summary>
        /// BinaryWriter writes this little-endian, and readers work out the byte order of every
        /// later field from how this value reads back.
        /// </summary>
        private const uint kMagic = 0xa1b2c3d4;
        private const ushort kVersionMajor = 2;
        private const ushort kVersionMinor = 4;
        private const uint kSnapLength = 262144;
        private const uint kLinkTypeLinuxSLL = 113;

        private const int kSLLHeaderSize = 16;
        private const int kIPv4HeaderSize = 20;
        private const int kUDPHeaderSize = 8;

        private BinaryWriter mWriter;
        private byte[] mHeader;
        private ushort mNextIPv4ID;

        public bool IsCapturing { get { return mWriter != null; } }

        public Pcap()
        {
            // 16 + 20 + 8 = 44 bytes of fixed headers go before each payload, and the IPv4 header
            // carries no options.
            mHeader = new byte[kSLLHeaderSize + kIPv4HeaderSize + kUDPHeaderSize];
        }

        public void StartCapture(string file)
        {
            string directory = Path.GetDirectoryName(Path.GetFullPath(file));
            Directory.CreateDirectory(directory);

            // FileMode.Create truncates an existing file, and FileShare.Read lets a reader open
            // the capture while it is still being written.
            mWriter = new BinaryWriter(new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.Read));
            mWriter.Write(kMagic);
            mWriter.Write(kVersionMajor);
            mWriter.Write(kVersionMinor);
            mWriter.Write(0);               // thiszone: timestamps are UTC
            mWriter.Write(0u);              // sigfigs
            mWriter.Write(kSnapLength);
            mWriter.Write(kLinkTypeLinuxSLL);
            mWriter.Flush();
        }

        public void LogUDP(IPEndPoint source, IPEndPoint destination, byte[] bytes, int length, bool inbound)
        {
            // The host socket is IPv4, so every packet is written with an IPv4 header.
            IPAddress srcAddress = source.Address;
            IPAddress dstAddress = destination.Address;

            // For a 100-byte payload, udpLength is 108, the IPv4 total length is 128 and the
            // record is 44 + 100 = 144 bytes.
            int udpLength = kUDPHeaderSize + length;
            Span<byte> header = mHeader.AsSpan();
            // Clearing zeroes both checksum fields before they are summed, and leaves zero in
            // every field not set below, such as the SLL address length and the IPv4 flags.
            header.Clear();

            // Linux cooked header: packet type (0 sent to us, 4 sent by us), ARPHRD_NONE, no
            // link-layer address, then the IP ethertype.
            BinaryPrimitives.WriteUInt16BigEndian(header.Slice(0), (ushort)(inbound ? 0 : 4));
            BinaryPrimitives.WriteUInt16BigEndian(header.Slice(2), 0xfffe);
            BinaryPrimitives.WriteUInt16BigEndian(header.Slice(14), 0x0800);

            Span<byte> ip = header.Slice(kSLLHeaderSize, kIPv4HeaderSize);
            Span<byte> udp = header.Slice(kSLLHeaderSize + kIPv4HeaderSize, kUDPHeaderSize);
            ip[0] = 0x45;
            BinaryPrimitives.WriteUInt16BigEndian(ip.Slice(2), (ushort)(kIPv4HeaderSize + udpLength));
            // The identification counter advances once per record and wraps from 65535 to 0.
            BinaryPrimitives.WriteUInt16BigEndian(ip.Slice(4), mNextIPv4ID++);
            ip[8] = 64;
            ip[9] = (byte)ProtocolType.Udp;
            srcAddress.TryWriteBytes(ip.Slice(12, 4), out _);
            dstAddress.TryWriteBytes(ip.Slice(16, 4), out _);
            // The header is summed last, over all 20 bytes, so that both addresses are included
            // while the checksum field still holds zero.
            BinaryPrimitives.WriteUInt16BigEndian(ip.Slice(10), (ushort)~Fold(Sum(ip, 0)));

            BinaryPrimitives.WriteUInt16BigEndian(udp.Slice(0), (ushort)source.Port);
            BinaryPrimitives.WriteUInt16BigEndian(udp.Slice(2), (ushort)destination.Port);
            BinaryPrimitives.WriteUInt16BigEndian(udp.Slice(4), (ushort)udpLength);

            // The UDP checksum covers the pseudo header (both addresses, protocol and length), the
            // UDP header and the payload; a result of 0 is sent as 0xffff.
            ulong sum = Sum(ip.Slice(12, 8), 0);
            sum += (ulong)ProtocolType.Udp + (ulong)udpLength;
            sum = Sum(udp, sum);
            sum = Sum(bytes.AsSpan(0, length), sum);
            ushort checksum = (ushort)~Fold(sum);
            BinaryPrimitives.WriteUInt16BigEndian(udp.Slice(6), checksum == 0 ? (ushort)0xffff : checksum);

            // The time since the Unix epoch is split into seconds and microseconds: 15,000,000
            // ticks give 1 s and 500,000 µs.
            long ticks = DateTime.UtcNow.Ticks - DateTime.UnixEpoch.Ticks;
            uint recordLength = (uint)(header.Length + length);
            mWriter.Write((uint)(ticks / TimeSpan.TicksPerSecond));
            mWriter.Write((uint)(ticks % TimeSpan.TicksPerSecond / TimeSpan.TicksPerMicrosecond));
            mWriter.Write(recordLength);
            mWriter.Write(recordLength);
            mWriter.Write(header);
            mWriter.Write(bytes, 0, length);
            mWriter.Flush();
        }

        public void StopCapture()
        {
            if (mWriter == null)
            {
                return;
            }

            mWriter.Dispose();
            mWriter = null;
        }

        /// <summary>
        /// Adds the data as big-endian 16-bit words, and an odd last byte becomes the high byte of
        /// a zero-padded word: {0x01, 0x02, 0x03} adds 0x0102 + 0x0300 = 0x0402. The ulong keeps
        /// carries for Fold.
        /// </summary>
        private static ulong Sum(ReadOnlySpan<byte> data, ulong sum)
        {
            int i = 0;
            for (; i + 1 < data.Length; i += 2)
            {
                sum += BinaryPrimitives.ReadUInt16BigEndian(data.Slice(i));
            }
            if (i < data.Length)
            {
                sum += (ulong)data[i] << 8;
            }
            return sum;
        }

        /// <summary>
        /// Folds carries back into the low 16 bits until none remain, which gives the ones'
        /// complement sum: 0x12345 becomes 0x2345 + 0x1 = 0x2346.
        /// </summary>
        private static ushort Fold(ulong sum)
        {
            while ((sum >> 16) != 0)
            {
                sum = (sum & 0xffff) + (sum >> 16);
            }
            return (ushort)sum;
        }
    }
}
