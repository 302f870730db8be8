using System;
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
        public byte[] Payload = Array.Empty<byte>();

        public override void Write(BinaryStreamWriter writer)
        {
            base.Write(writer);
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
        private static DatagramFactory MakeFactory()
        {
            var factory = new DatagramFactory();
            factory.Initialize();
            SegmentedData.RegisterBuilders(factory, DatagramFactory.DefaultBuilder<SegmentedData>);
            SegmentationTestBlob.RegisterBuilders(factory, DatagramFactory.DefaultBuilder<SegmentationTestBlob>);
            return factory;
        }

        [Fact]
        public void UnfinishedAssembliesAreDroppedAfterTheGraceTimeAndFinishedOnesAreKept()
        {
            var factory = MakeFactory();
            var sender = new SegmentationManager(1000);
            var receiver = new SegmentationManager(100);
            var unfinished = sender.SegmentDatagram(factory, new SegmentationTestBlob { Payload = new byte[1000] }, 200).ToList();
            var finished = sender.SegmentDatagram(factory, new SegmentationTestBlob { Payload = Enumerable.Range(0, 1000).Select(i => (byte)i).ToArray() }, 200).ToList();

            for (int i = 0; i < unfinished.Count - 2; ++i)
            {
                receiver.ProcessSegment(unfinished[i]);
            }
            foreach (var segment in finished.Take(finished.Count - 1))
            {
                receiver.ProcessSegment(segment);
            }
            Assert.Equal(-1, receiver.ProcessSegment(finished[^1]));

            receiver.Update();
            Assert.Equal(1, receiver.ProcessSegment(unfinished[^2]));
            var reassembled = Assert.IsType<SegmentationTestBlob>(receiver.ReassembleDatagram(factory, finished[^1]));
            Assert.Equal(Enumerable.Range(0, 1000).Select(i => (byte)i), reassembled.Payload);

            Thread.Sleep(250);
            receiver.Update();
            Assert.Equal(unfinished.Count - 1, receiver.ProcessSegment(unfinished[^1]));
        }
    }
}
