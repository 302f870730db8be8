using System.Collections.Generic;
using System.Net;
using System.Threading;
using Carbon.Core;
using Carbon.Network;
using Xunit;

namespace Carbon.Network.Tests
{
    public class SimulationTests
    {
        private static readonly IEndpoint sPeer = new IPv4Endpoint(IPAddress.Loopback, 43000);

        private static OSIModelSimulation CreateSimulation(OSIModelSimulation.Settings settings)
        {
            var simulation = new OSIModelSimulation { SimSettings = settings, Active = true };
            simulation.Initialize();
            return simulation;
        }

        [Fact]
        public void LossDropsPacketsNearItsProbability()
        {
            var simulation = CreateSimulation(new OSIModelSimulation.Settings { BaselineLossProbability = 0.2 });
            int released = 0;
            simulation.OnSimulatedSend += (dst, msg, size) => released++;

            const int kPackets = 4000;
            for (int i = 0; i < kPackets; ++i)
            {
                simulation.SimulateSend(sPeer, new byte[] { 1, 2, 3 }, 3);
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
            Assert.True(releaseTimes[1] - start >= 80);
        }

        [Fact]
        public void DuplicatedPacketIsReleasedTwice()
        {
            var simulation = CreateSimulation(new OSIModelSimulation.Settings { BaselineDuplicateProbability = 1.0 });
            int released = 0;
            simulation.OnSimulatedSend += (dst, msg, size) => released++;

            simulation.SimulateSend(sPeer, new byte[] { 1 }, 1);
            simulation.Send();

            Assert.Equal(2, released);
        }
    }
}
