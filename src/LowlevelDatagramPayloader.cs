using System;
using System.IO;
using Carbon.Core.IO.Streams;

namespace Carbon.Network
{
    /// <summary>
    /// A wire protocol could not write a packet from the state it holds.
    /// </summary>
    public sealed class ProtocolSerializationException : Exception
    {
        public ProtocolSerializationException() : base("The wire protocol could not write the packet.") { }

        public ProtocolSerializationException(string message) : base(message) { }
    }

    /// <summary>
    /// A wire protocol could not read a packet it received.
    /// </summary>
    public sealed class ProtocolDeserializationException : Exception
    {
        public ProtocolDeserializationException() : base("The wire protocol could not read the packet.") { }

        public ProtocolDeserializationException(string message) : base(message) { }
    }

    public sealed partial class ReliableUDPWireProtocol
    {
        /// <summary>
        /// Datagrams queued together, to be sent as one reliable record. Each datagram is written as
        /// its size (u16, counting what follows it), the datagram header (u32), its type ID (u32)
        /// and its own bytes.
        /// </summary>
        private sealed class DatagramSegment
        {
            public DatagramSegment()
            {
                Writer = new BinaryStreamWriter(SerializedData);
            }

            public readonly MemoryStream SerializedData = new MemoryStream();
            public readonly BinaryStreamWriter Writer;
            public ushort DatagramCount;

            public int Size => (int)SerializedData.Length;
        }

        /// <summary>
        /// Lays out datagrams in segments and the header of active packets.
        /// </summary>
        private static class LowlevelDatagramPayloader
        {
            /// <summary>
            /// An active packet's header: nonce (u32), payload size (u16), descriptor (u16).
            /// </summary>
            public const int HeaderSize = sizeof(uint) + sizeof(ushort) + sizeof(ushort);

            private const uint kDatagramHeader = 0x810F;

            public static DatagramSegment CreateSegment() => new DatagramSegment();

            public static ushort GetSegmentCount(DatagramSegment segment) => segment.DatagramCount;

            /// <summary>
            /// The bytes that AddDatagram adds for the datagram.
            /// </summary>
            public static int MeasureDatagram(Datagram datagram)
            {
                using (var meter = ReserveMeter(includeType: true))
                {
                    meter.Meter.ByteOffset = 0;
                    WriteDatagram(meter.Meter, datagram);
                    return (int)meter.Meter.ByteOffset;
                }
            }

            public static void AddDatagram(DatagramSegment segment, Datagram datagram)
            {
                WriteDatagram(segment.Writer, datagram);
                segment.DatagramCount++;
            }

            /// <summary>
            /// Writes the payload size into the header that DummyHeaderWriter began, and gives the
            /// packet's whole size.
            /// </summary>
            public static uint Finish(BinaryStreamWriter writer, PacketDescriptorFields metadata, ushort payloadSize, ushort unreliableCount)
            {
                var end = writer.ByteOffset;
                writer.ByteOffset = sizeof(uint);
                writer.WriteUInt16(payloadSize);
                writer.ByteOffset = end;
                return (uint)(HeaderSize + payloadSize);
            }

            private static void WriteDatagram(BinaryStreamWriter writer, Datagram datagram)
            {
                var start = writer.ByteOffset;
                writer.WriteUInt16(0);
                writer.WriteUInt32(kDatagramHeader);
                writer.WriteUInt32(datagram.DatagramType);
                datagram.Write(writer);

                var end = writer.ByteOffset;
                writer.ByteOffset = start;
                writer.WriteUInt16((ushort)(end - start - sizeof(ushort)));
                writer.ByteOffset = end;
            }
        }

        private partial class PayloadProducer
        {
            /// <summary>
            /// Empties the stream for a new payload.
            /// </summary>
            public void Prepare(byte[] payloadData, int payloadSize, bool includeTypes)
            {
                if (Stream == null)
                {
                    Stream = new MemoryStream();
                    Writer = new BinaryStreamWriter(Stream);
                }

                Stream.SetLength(0);
            }

            public void Reset() => sPayloadProducerPool.Release(this);
        }

        private partial class PayloadConsumer
        {
            /// <summary>
            /// Reads the first payloadSize bytes of payloadData.
            /// </summary>
            public void Prepare(byte[] payloadData, int payloadSize, bool includeTypes)
            {
                Stream = new MemoryStream(payloadData, 0, payloadSize, false, true);
                Reader = new BinaryStreamReader(Stream);
            }

            public void Reset()
            {
                Reader.Dispose();
                Reader = null;
                Stream = null;
                sPayloadConsumerPool.Release(this);
            }
        }
    }
}
