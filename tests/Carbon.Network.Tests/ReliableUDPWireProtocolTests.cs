/*
 * Tests the reliable wire protocol without sockets. Each Peer owns one protocol instance with a
 * single serialization context, keyed by the other peer's name. The tests carry the byte buffers
 * between peers by hand, so they decide which packets are lost, repeated or swapped. Connect ticks
 * both peers until both contexts are active. Each test then queues heartbeat datagrams on peer a,
 * serializes packets and feeds some of them to b's Receive, which fills Received. The resend
 * checks use real time: they sleep 150 ms, which is past the 100 ms threshold.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Carbon.Core.IO.Streams;
using Carbon.Network;
using Xunit;

namespace Carbon.Network.Tests
{
    /// <summary>
    /// Two protocol instances in memory; packets pass between them as byte buffers, and the test
    /// decides which packets are lost, duplicated or reordered.
    /// </summary>
    public class ReliableUDPWireProtocolTests
    {
        /// <summary>
        /// Used both in each peer's settings and in the tests' sleeps; (int)100 * 3 / 2 gives the
        /// 150 ms waits.
        /// </summary>
        private const float kRetransmitThresholdMs = 100;

        private sealed class Peer
        {
            private readonly ReliableUDPWireProtocol mProtocol;
            private readonly DatagramFactory mFactory = new DatagramFactory();
            private readonly string mRemoteKey;

            public readonly List<Datagram> Received = new List<Datagram>();

            public Peer(string remoteKey)
            {
                mFactory.Initialize();
                // Only heartbeats are registered, which matches ReceivedIDs casting every received
                // datagram to that type.
                mFactory.RegisterDatagramBuilder(UDPConnectionHeartbeat.DatagramTypeID, () => new UDPConnectionHeartbeat());

                mProtocol = new ReliableUDPWireProtocol(new ReliableUDPWireProtocol.Settings
                {
                    MaximumSegmentedPayloadSize = 512,
                    ReliableRetransmitThresholdMs = kRetransmitThresholdMs,
                });
                mRemoteKey = remoteKey;
                // The context must exist before Active, Queue, Send or Receive use mRemoteKey.
                mProtocol.CreateSerializationContext(remoteKey);
            }

            public bool Active => mProtocol.IsContextActive(mRemoteKey);

            public void Queue(uint id) => mProtocol.QueueForSerialization(mRemoteKey, new UDPConnectionHeartbeat { HeartbeatID = id });

            /// <summary>
            /// The packet this tick sends, or null when the protocol has nothing to send.
            /// </summary>
            public byte[] Send()
            {
                // Returning null lets tests assert that nothing is due, and Receive ignores null,
                // so Connect can pass the result straight through.
                if (!mProtocol.IsDataQueuedForSerialization(mRemoteKey))
                    return null;

                var writer = new BinaryStreamWriter();
                mProtocol.SerializePacket(mRemoteKey, writer, 1200);
                return writer.Stream.ToArray();
            }

            public void Receive(byte[] packet)
            {
                // Extraction runs only after deserialization succeeds and at least one datagram is
                // ready; the reorder test relies on a packet held back leaving Received unchanged.
                if (packet != null && mProtocol.DeserializePacket(mRemoteKey, new BinaryStreamReader(new MemoryStream(packet, 0, packet.Length, false, true))) &&
                    mProtocol.EnumerateExtractableDatagrams(mRemoteKey) > 0)
                {
                    mProtocol.ExtractDatagrams(mRemoteKey, mFactory, Received);
                }
            }

            public uint[] ReceivedIDs => Received.Cast<UDPConnectionHeartbeat>().Select(d => d.HeartbeatID).ToArray();
        }

        private static (Peer, Peer) Connect()
        {
            // Each peer's key names the other, so peer a keeps its context under "b".
            var a = new Peer("b");
            var b = new Peer("a");
            // Both send before either receives, so each tick exchanges one packet each way; after
            // 10 ticks without both active, the assert fails.
            for (var tick = 0; tick < 10 && !(a.Active && b.Active); tick++)
            {
                var fromA = a.Send();
                var fromB = b.Send();
                b.Receive(fromA);
                a.Receive(fromB);
            }

            Assert.True(a.Active && b.Active);
            return (a, b);
        }

        [Fact]
        public void LostPacketIsResentAfterTheThresholdThenDelivered()
        {
            var (a, b) = Connect();

            a.Queue(1);
            Assert.NotNull(a.Send()); // lost
            Assert.Null(a.Send());    // nothing is resent before the threshold

            // 150 ms passes the 100 ms threshold, so the next Send carries the unacknowledged
            // heartbeat again.
            Thread.Sleep((int)kRetransmitThresholdMs * 3 / 2);
            b.Receive(a.Send());
            Assert.Equal(new uint[] { 1 }, b.ReceivedIDs);

            // Once acknowledged, it is not resent again
            a.Receive(b.Send());
            Thread.Sleep((int)kRetransmitThresholdMs * 3 / 2);
            Assert.Null(a.Send());
        }

        [Fact]
        public void DuplicatedPacketIsDeliveredOnce()
        {
            var (a, b) = Connect();

            a.Queue(1);
            // The same buffer is delivered twice; the second copy must be recognized and add
            // nothing.
            var packet = a.Send();
            b.Receive(packet);
            b.Receive(packet);

            Assert.Equal(new uint[] { 1 }, b.ReceivedIDs);
        }

        [Fact]
        public void OutOfOrderPacketsAreExtractedInOrder()
        {
            var (a, b) = Connect();

            a.Queue(1);
            var first = a.Send();
            a.Queue(2);
            a.Queue(3);
            // Heartbeat 1 is still unacknowledged here, and no threshold has passed, so this
            // packet carries 2 and 3.
            var second = a.Send();

            b.Receive(second);
            // B holds 2 and 3 until 1 arrives, so nothing is extracted from the later packet
            // alone.
            Assert.Empty(b.Received);
            b.Receive(first);

            Assert.Equal(new uint[] { 1, 2, 3 }, b.ReceivedIDs);
        }
    }
}
