/*
 * Tests the network simulation layer in two ways: through pairs of loopback network managers, and
 * on a standalone OSIModelSimulation. PeerPair starts two managers with the same simulation
 * settings and registers each with the other. It records what B receives and how long each number
 * takes from send to delivery. The standalone tests queue packets with SimulateSend or
 * SimulateReceive and call Send or Receive to release those that are due. They check the loss
 * rate, latency, reordering, buffer copying and latency spread. Each real-time wait is bounded by
 * a deadline of about 2 s.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using Carbon.Core;
using Carbon.Core.IO.Streams;
using Carbon.Network;
using Xunit;
using static Carbon.Network.Tests.Peers;

namespace Carbon.Network.Tests
{
    public class SimulationTests
    {
        /// <summary>
        /// Each pair's numbers also act as keys into the send times, so no number may repeat within
        /// one pair.
        /// </summary>
        private sealed class NumberDatagram : ConcreteDatagram<NumberDatagram>
        {
            public int Number;

            public override void Write(BinaryStreamWriter writer)
            {
                base.Write(writer);
                writer.Write(Number);
            }

            public override void Read(BinaryStreamReader reader)
            {
                base.Read(reader);
                Number = reader.ReadInt32();
            }
        }

        /// <summary>
        /// Two started peers, each with the other registered, and what each has received.
        /// </summary>
        private sealed class PeerPair
        {
            public NetworkManager A, B;
            public uint BAtA;
            public CarbonEndpoint AAtB;
            public readonly List<int> ReceivedByB = new List<int>();
            /// <summary>
            /// One entry per delivery: milliseconds from the moment SendFromAToB recorded the send
            /// to the handler firing.
            /// </summary>
            public readonly List<long> DeliveryTimesMS = new List<long>();
            private readonly Stopwatch mClock = Stopwatch.StartNew();
            private readonly Dictionary<int, long> mSentAt = new Dictionary<int, long>();

            public PeerPair(ushort portA, ushort portB, bool applySimulation, OSIModelSimulation.Settings simulation)
            {
                A = Start(portA, applySimulation, simulation);
                B = Start(portB, applySimulation, simulation);
                // A's handler gets a null list, so A records no numbers.
                BAtA = Register(A, portB, null, out _);
                Register(B, portA, ReceivedByB, out AAtB);
                ReceivedByB.Clear();

                // The test looks into B's simulation to count the packets it passes on.
                if (applySimulation)
                {
                    // Reads a private field by name through reflection; if the field is renamed,
                    // GetField returns null and this line throws.
                    var simulator = (OSIModelSimulation)typeof(UDPTransportManager)
                        .GetField("mSimulator", BindingFlags.NonPublic | BindingFlags.Instance)
                        .GetValue(B.GetProtocolSuite(B.CarbonSuite).Transport);
                    // Counts every packet B's simulation passes on to the receive side, duplicates
                    // included.
                    simulator.OnSimulatedRecv += (src, msg, size) => ReleasedAtB++;
                }
            }

            public int ReleasedAtB;

            private static NetworkManager Start(ushort port, bool applySimulation, OSIModelSimulation.Settings simulation)
            {
                var manager = new NetworkManager();
                manager.InitializeCarbonSuite(new NetworkManager.CarbonSuiteSettings
                {
                    GamePort = port, MaxPeers = 4, LocalPlayOnly = true,
                    ApplyNetworkSimulation = applySimulation, NetworkSimulationSettings = simulation,
                });
                NumberDatagram.RegisterBuilders(manager.DatagramFactory, DatagramFactory.DefaultBuilder<NumberDatagram>);
                manager.StartNetwork();
                return manager;
            }

            /// <summary>
            /// Shared by both peers; the handler looks up the send time of each number it sees.
            /// </summary>
            private uint Register(NetworkManager manager, ushort peerPort, List<int> received, out CarbonEndpoint peer)
            {
                IProtocolSuite suite = manager.GetProtocolSuite(manager.CarbonSuite);
                peer = suite.CreateEndpoint<string, CarbonEndpoint>($"ipv4://127.0.0.1:{peerPort}");
                Assert.True(suite.EndpointStore.RegisterPeer(peer, out uint endpointID));

                var router = new TypeFilteredDatagramRouter(TypeFilteredDatagramRouter.FilterMode.Inclusive);
                router.AddDatagramType(NumberDatagram.DatagramTypeID);
                router.OnDatagramReceived += (from, datagram) =>
                {
                    int number = ((NumberDatagram)datagram).Number;
                    received?.Add(number);
                    // A number that SendFromAToB did not record here has no send time and throws
                    // KeyNotFoundException.
                    DeliveryTimesMS.Add(mClock.ElapsedMilliseconds - mSentAt[number]);
                };
                suite.EndpointStore.AddDatagramHandler(endpointID, router, "numbers");
                return endpointID;
            }

            /// <summary>
            /// Sends the numbers from A to B, pumping both for the given time after each, until B
            /// has them all.
            /// </summary>
            public void SendFromAToB(IList<int> numbers, int spacingMS)
            {
                foreach (int number in numbers)
                {
                    // Recorded before sending, so the delivery time covers both peers' simulations
                    // as well as the socket.
                    mSentAt[number] = mClock.ElapsedMilliseconds;
                    Assert.True(A.GetProtocolSuite(A.CarbonSuite).EndpointStore.SendDatagram(BAtA, new NumberDatagram { Number = number }));
                    Pump(() => false, spacingMS, A, B);
                }
                // Waits up to 10 s for B to hold as many numbers as were sent.
                Pump(() => ReceivedByB.Count >= numbers.Count, 10000, A, B);
                // A little more pumping, so a datagram delivered twice would show.
                Pump(() => false, 200, A, B);
            }

            /// <summary>
            /// Pumps B alone until its simulation has released what it holds, then stops both and
            /// returns the packets from A that reached B's socket.
            /// </summary>
            public int SettleAndStop()
            {
                Pump(() => false, 300, B);
                // Read before stopping, while B's transport still reports on A's endpoint.
                B.GetProtocolSuite(B.CarbonSuite).Transport.QueryStatus(AAtB, out _, out _, out _, out int arrived);
                A.StopNetwork();
                B.StopNetwork();
                return arrived;
            }
        }

        [Fact]
        public void ReliableDeliveryRepairsALossyDelayedNetwork()
        {
            var numbers = Enumerable.Range(0, 30).ToList();

            // A baseline pair with default settings; each pair uses its own ports so the two pairs
            // do not collide.
            var plain = new PeerPair(23001, 23002, false, default);
            plain.SendFromAToB(numbers, 5);
            plain.SettleAndStop();
            Assert.Equal(numbers, plain.ReceivedByB);

            // 50 ms latency and a 20% loss chance, applied on both A's and B's simulation.
            var simulated = new PeerPair(23003, 23004, true, new OSIModelSimulation.Settings { BaselineLatency = 50, BaselineLossProbability = 0.2 });
            simulated.SendFromAToB(numbers, 5);
            int arrived = simulated.SettleAndStop();

            // B sees every number once and in order, later than without the simulation (A's send
            // side and B's receive side each hold packets 50 ms), though B's simulation dropped
            // some of the packets that reached its socket.
            Assert.Equal(numbers, simulated.ReceivedByB);
            // Of the 30 sorted plain delivery times, this takes the one at index 15.
            long plainMedian = plain.DeliveryTimesMS.OrderBy(t => t).ElementAt(numbers.Count / 2);
            // Each side holds packets 50 ms, so even the fastest simulated delivery takes at least
            // 50 + 50 = 100 ms; the plain median must stay under 50 ms.
            Assert.True(simulated.DeliveryTimesMS.Min() >= 100 && plainMedian < 50, $"{simulated.DeliveryTimesMS.Min()} ms against {plainMedian} ms; {string.Join(",", simulated.DeliveryTimesMS)} / {string.Join(",", plain.DeliveryTimesMS)}");
            // Loss at B means fewer packets are passed on than reached B's socket.
            Assert.True(simulated.ReleasedAtB < arrived, $"{simulated.ReleasedAtB} of {arrived} packets released");
        }

        [Fact]
        public void DuplicatedPacketsAreDeliveredOnceToTheUser()
        {
            // A probability of 1.0 duplicates every packet.
            var peers = new PeerPair(23005, 23006, true, new OSIModelSimulation.Settings { BaselineDuplicateProbability = 1.0 });
            var numbers = Enumerable.Range(0, 10).ToList();

            peers.SendFromAToB(numbers, 2);
            int arrived = peers.SettleAndStop();

            // Every packet that reached B was passed on twice; B's user saw each number once.
            Assert.Equal(numbers, peers.ReceivedByB);
            // Every packet that reached B's socket was released twice, so the count is exactly
            // double.
            Assert.Equal(2 * arrived, peers.ReleasedAtB);
        }

        private static OSIModelSimulation CreateSimulation(OSIModelSimulation.Settings settings)
        {
            // The simulation is made active and initialized before any packet goes through it.
            var simulation = new OSIModelSimulation { SimSettings = settings, Active = true };
            simulation.Initialize();
            return simulation;
        }

        /// <summary>
        /// The destination for every standalone call; its port is not one the peer pairs use.
        /// </summary>
        private static readonly IEndpoint sPeer = new IPv4Endpoint(IPAddress.Loopback, 23000);

        [Fact]
        public void LossDropsPacketsNearItsProbability()
        {
            var simulation = CreateSimulation(new OSIModelSimulation.Settings { BaselineLossProbability = 0.2 });
            int released = 0;
            simulation.OnSimulatedSend += (dst, msg, size) => released++;

            // With a 0.2 loss chance, 4000 packets lose about 800; one standard deviation is about
            // 25 packets (0.006), so the 0.16 to 0.24 range is wide.
            const int kPackets = 4000;
            for (int i = 0; i < kPackets; ++i)
            {
                simulation.SimulateSend(sPeer, new byte[] { 1, 2, 3 }, 3);
                // With no latency, Send releases each packet straight away, so released counts
                // every packet not lost.
                simulation.Send();
            }

            double lossRate = 1.0 - (double)released / kPackets;
            Assert.InRange(lossRate, 0.16, 0.24);
        }

        [Fact]
        public void LatencyHoldsPacketsAndAHeldBackPacketIsOvertaken()
        {
            var simulation = CreateSimulation(new OSIModelSimulation.Settings { BaselineLatency = 50, BaselineOutOfOrderProbability = 1.0 });
            var released = new List<byte>();
            var releaseTimes = new List<long>();
            simulation.OnSimulatedRecv += (src, msg, size) => { released.Add(msg[0]); releaseTimes.Add(Clock.SystemTimestampMilliseconds); };

            long start = Clock.SystemTimestampMilliseconds;
            var buffer = new byte[] { 1 };
            simulation.SimulateReceive(sPeer, buffer, 1);
            // The caller reuses its buffer; the simulation keeps its own copy.
            buffer[0] = 2;
            simulation.SimSettings = new OSIModelSimulation.Settings { BaselineLatency = 50 };
            simulation.SimulateReceive(sPeer, buffer, 1);

            // Both packets are still inside their 50 ms hold, so nothing is released yet.
            simulation.Receive();
            Assert.Empty(released);

            while (released.Count < 2 && Clock.SystemTimestampMilliseconds - start < 2000)
            {
                Thread.Sleep(1);
                simulation.Receive();
            }

            // Packet 1 got extra lag on top of the 50 ms and is overtaken by packet 2.
            Assert.Equal(new byte[] { 2, 1 }, released);
            Assert.True(releaseTimes[0] - start >= 50);
            // Packet 1 comes out second, at least 80 ms after the start: the 50 ms baseline plus
            // at least 30 ms of extra lag.
            Assert.True(releaseTimes[1] - start >= 80);
        }

        [Fact]
        public void LatencyVarianceSpreadsTheDelayAroundTheBaseline()
        {
            // A 60 ms baseline with a variance of 40 gives delays between 20 and 100 ms.
            var simulation = CreateSimulation(new OSIModelSimulation.Settings { BaselineLatency = 60, LatencyVariance = 40 });
            var delays = new List<long>();
            long start = Clock.SystemTimestampMilliseconds;
            simulation.OnSimulatedRecv += (src, msg, size) => delays.Add(Clock.SystemTimestampMilliseconds - start);

            for (int i = 0; i < 20; ++i)
                simulation.SimulateReceive(sPeer, new byte[] { 1 }, 1);
            while (delays.Count < 20 && Clock.SystemTimestampMilliseconds - start < 2000)
            {
                Thread.Sleep(1);
                simulation.Receive();
            }

            // The delays spread over 20 to 100 ms, not all at the 60 ms baseline.
            Assert.Equal(20, delays.Count);
            // Across 20 samples, at least one delay must fall under 50 ms and one at 70 ms or
            // more, showing spread on both sides of 60.
            Assert.True(delays.Min() < 50 && delays.Max() >= 70, string.Join(",", delays));
        }
    }
}
