/*
 * Tests splitting datagrams too large for one packet. The first test works end to end over two
 * loopback network managers. The second works directly on SegmentationManager instances. The blob
 * datagram writes a length-prefixed byte payload, so a test can pick any size. The end-to-end test
 * sends small and large blobs in order, then pumps both managers until B has them all. The second
 * test feeds segments to a receiver by hand and checks ProcessSegment's return values before and
 * after Update, with a sleep in between.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Carbon.Core.IO.Streams;
using Carbon.Network;
using Xunit;

namespace Carbon.Network.Tests
{
    /// <summary>A datagram carrying a byte payload of any size.</summary>
    internal sealed class SegmentationTestBlob : ConcreteDatagram<SegmentationTestBlob>
    {
        /// <summary>
        /// Starts empty rather than null, so Write works on a blob whose payload was never set.
        /// </summary>
        public byte[] Payload = Array.Empty<byte>();

        public override void Write(BinaryStreamWriter writer)
        {
            // Base fields are written first and read first in Read; the two orders must match.
            base.Write(writer);
            // The Int32 length prefix is what Read uses to know how many payload bytes follow.
            writer.Write(Payload.Length);
            writer.Write(Payload);
        }

        public override void Read(BinaryStreamReader reader)
        {
            base.Read(reader);
            Payload = reader.ReadBytes(reader.ReadInt32());
        }
    }

    public class SegmentationTests
    {
        private static NetworkManager StartPeer(ushort port)
        {
            var manager = new NetworkManager();
            manager.InitializeCarbonSuite(new NetworkManager.CarbonSuiteSettings { GamePort = port, MaxPeers = 4, LocalPlayOnly = true });
            // Each manager's factory needs the blob builder, so the side that receives can
            // construct the datagram.
            SegmentationTestBlob.RegisterBuilders(manager.DatagramFactory, DatagramFactory.DefaultBuilder<SegmentationTestBlob>);
            manager.StartNetwork();
            return manager;
        }

        private static uint RegisterPeer(NetworkManager manager, ushort peerPort, List<byte[]> received)
        {
            IProtocolSuite suite = manager.GetProtocolSuite(manager.CarbonSuite);
            // The endpoint is built from a loopback address with the peer's port; the ID it yields
            // is used both for sends and for attaching the handler.
            Assert.True(suite.EndpointStore.RegisterPeer(suite.CreateEndpoint<string, CarbonEndpoint>($"ipv4://127.0.0.1:{peerPort}"), out uint endpointID));
            var router = new TypeFilteredDatagramRouter(TypeFilteredDatagramRouter.FilterMode.Inclusive);
            router.AddDatagramType(SegmentationTestBlob.DatagramTypeID);
            // The inclusive router passes only blob datagrams to this handler, which records
            // payloads in arrival order.
            router.OnDatagramReceived += (from, datagram) => received.Add(((SegmentationTestBlob)datagram).Payload);
            suite.EndpointStore.AddDatagramHandler(endpointID, router, "blobs");
            return endpointID;
        }

        [Fact]
        public void LargeDatagramArrivesOnceWholeAndInItsPlace()
        {
            NetworkManager a = StartPeer(26001), b = StartPeer(26002);
            var receivedByB = new List<byte[]>();
            // A's received list is discarded; the test needs only A's endpoint ID for B in order
            // to send.
            uint bAtA = RegisterPeer(a, 26002, new List<byte[]>());
            RegisterPeer(b, 26001, receivedByB);

            // The fixed seed makes the 5000 bytes the same on every run; the large blob sits
            // third, between small ones, so its place in the order is checked too.
            var large = new byte[5000];
            new Random(5).NextBytes(large);
            var sent = new List<byte[]> { new byte[] { 1 }, new byte[] { 2, 2 }, large, new byte[] { 3 } };
            foreach (var payload in sent)
            {
                Assert.True(a.GetProtocolSuite(a.CarbonSuite).EndpointStore.SendDatagram(bAtA, new SegmentationTestBlob { Payload = payload }));
            }

            var clock = Stopwatch.StartNew();
            // Pumping goes on a little after the last arrives, so a datagram delivered twice would show.
            while (clock.ElapsedMilliseconds < 5000 && (receivedByB.Count < sent.Count || clock.ElapsedMilliseconds < 300))
            {
                a.PumpNetwork();
                b.PumpNetwork();
                Thread.Sleep(1);
            }

            // xUnit compares the lists element by element and the arrays by content, so count,
            // order and every byte must match.
            Assert.Equal(sent, receivedByB);
            a.StopNetwork();
            b.StopNetwork();
        }

        private static DatagramFactory MakeFactory()
        {
            var factory = new DatagramFactory();
            factory.Initialize();
            // SegmentedData is registered so the same factory can build both the segments and the
            // blob they carry.
            SegmentedData.RegisterBuilders(factory, DatagramFactory.DefaultBuilder<SegmentedData>);
            SegmentationTestBlob.RegisterBuilders(factory, DatagramFactory.DefaultBuilder<SegmentationTestBlob>);
            return factory;
        }

        [Fact]
        public void UnfinishedAssembliesAreDroppedAfterTheGraceTimeAndFinishedOnesAreKept()
        {
            var factory = MakeFactory();
            var sender = new SegmentationManager(1000);
            // The receiver's value is set below the 250 ms sleep further down; the final assertion
            // depends on the sleep outlasting it.
            var receiver = new SegmentationManager(100);
            // Both blobs are split by the same sender; only the finished one has a byte pattern,
            // so the test can see whether reassembly puts the bytes in the right order.
            var unfinished = sender.SegmentDatagram(factory, new SegmentationTestBlob { Payload = new byte[1000] }, 200).ToList();
            var finished = sender.SegmentDatagram(factory, new SegmentationTestBlob { Payload = Enumerable.Range(0, 1000).Select(i => (byte)i).ToArray() }, 200).ToList();

            // Every unfinished segment but the last two goes in, so its assembly stays open.
            for (int i = 0; i < unfinished.Count - 2; ++i)
            {
                receiver.ProcessSegment(unfinished[i]);
            }
            foreach (var segment in finished.Take(finished.Count - 1))
            {
                receiver.ProcessSegment(segment);
            }
            // By these assertions, ProcessSegment returns how many segments are still missing, or
            // -1 once an assembly is complete.
            Assert.Equal(-1, receiver.ProcessSegment(finished[^1]));

            // Called immediately, so nothing is old enough to drop; the next assertion finds the
            // unfinished assembly still there, now missing 1 segment.
            receiver.Update();
            Assert.Equal(1, receiver.ProcessSegment(unfinished[^2]));
            // The finished assembly survived the Update and is rebuilt from its final segment.
            var reassembled = Assert.IsType<SegmentationTestBlob>(receiver.ReassembleDatagram(factory, finished[^1]));
            Assert.Equal(Enumerable.Range(0, 1000).Select(i => (byte)i), reassembled.Payload);

            Thread.Sleep(250);
            // After 250 ms the unfinished assembly is dropped, so its last segment starts a fresh
            // one, missing every other segment: Count - 1.
            receiver.Update();
            Assert.Equal(unfinished.Count - 1, receiver.ProcessSegment(unfinished[^1]));
        }
    }
}
