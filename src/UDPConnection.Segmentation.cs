using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Carbon.Core;
using Carbon.Core.IO.Streams;

namespace Carbon.Network
{
   /// <summary>Facilitates the management of Datagram segmentation and reassembly.</summary>
   internal sealed class SegmentationManager
   {
      private const int kBufferSize = 65536;
      private readonly int kReassemblyGraceTimeMS;

      private readonly byte[] mWriteBuffer;
      private readonly byte[] mReadBuffer;

      private readonly MemoryStream mWriteStream;
      private readonly MemoryStream mReadStream;
      private readonly BinaryStreamWriter mStreamWriter;
      private readonly BinaryStreamWriter mStreamMeter;
      private readonly BinaryStreamReader mStreamReader;

      private Dictionary<ulong, ReassemblyContext> mContexts;
      private List<ulong> mExpiredContexts;

      [MethodImpl(MethodImplOptions.NoInlining)]
      public bool EvaluateRequiresSegmentation(Datagram dgram, int mtuSize)
      {
         return (mStreamMeter.EvaluateSize(dgram) > mtuSize);
      }

      [MethodImpl(MethodImplOptions.NoInlining)]
      public IEnumerable<SegmentedData> SegmentDatagram(DatagramFactory factory,
         Datagram dgram, int segmentSize)
      {
         if (mStreamWriter.EvaluateSize(dgram) <= segmentSize)
         {
            factory.Store(dgram);
            throw new InvalidOperationException("You should've called this function if you wanted to segment this datagram.");
         }
         ulong assemblyID = (ulong)dgram.UniqueIntID << 0x20 | (ulong)new Random().Next();

         // note: Wasted by SegmentedData, performance issue
         mWriteStream.Position = 0;
         mStreamWriter.PutWriteBytes(dgram);
         uint segmentCount = (uint)((mWriteStream.Position + segmentSize - 1) / segmentSize);

         byte[] writeBuffer = mWriteStream.GetBuffer();
         SegmentedData rv = factory.Borrow<SegmentedData>();
         for(uint i = 0; i < segmentCount; ++i)
         {
            rv.Reset();
            rv.AssemblyID = assemblyID;
            rv.AssemblyOffset = checked((int)i * segmentSize);
            rv.AssemblySegmentCount = checked((int)segmentCount);
            rv.AssemblyByteCount = checked((int)mWriteStream.Position);
            rv.Segment = new ArraySegment<byte>(writeBuffer, checked((int)rv.AssemblyOffset), (int)Math.Min(segmentSize, mWriteStream.Position - rv.AssemblyOffset));
            rv.Requirement = (i == (segmentCount - 1)) ? dgram.Requirement : DatagramDeliveryRequirement.CallerManaged;
            yield return rv;
         }
      }

      [MethodImpl(MethodImplOptions.NoInlining)]
      public int ProcessSegment(SegmentedData dgram)
      {
         ulong assemblyID = dgram.AssemblyID;
         int assemblySegmentCount = dgram.AssemblySegmentCount;
         int assemblyByteCount = dgram.AssemblyByteCount;
         int assemblyOffset = dgram.AssemblyOffset;
         if (assemblyByteCount <= 0 || assemblyByteCount > kBufferSize ||
             assemblySegmentCount <= 0 || assemblySegmentCount > assemblyByteCount ||
             assemblyOffset < 0 || assemblyOffset >= assemblyByteCount ||
             dgram.Segment.Count > assemblyByteCount - assemblyOffset)
         {
            throw new InvalidDataException("Segment assembly parameters are out of range.");
         }
         if (mContexts.TryGetValue(assemblyID, out ReassemblyContext context) == false)
         {
            mContexts.Add(assemblyID, context = new ReassemblyContext(
               assemblyID,
               dgram.AssemblySegmentCount,
               dgram.AssemblyByteCount) {
               Segments               = new byte[dgram.AssemblySegmentCount][],
            });
         }

         else if (context.AssemblySegmentCount != assemblySegmentCount ||
                  context.AssemblyByteCount != assemblyByteCount)
         {
            throw new InvalidDataException("Segment assembly parameters do not match the pending assembly.");
         }

         int index = checked((int)((long)assemblyOffset * assemblySegmentCount / assemblyByteCount));
         int remainingSegments = context.AssemblySegmentCount;
         ReassemblyContext ctx = context;
         byte[][] segments = ctx.Segments;
         if (index < 0 || index >= segments.Length)
         {
            throw new InvalidDataException("Segment index is out of range.");
         }
         if (segments[index] == null)
         {
            segments[index] = dgram.Segment.ToArray();
         }
         for (int i = segments.Length; i-- > 0;)
         {
            if (segments[i] != null)
            {
               remainingSegments -= 1;
            }
         }
         if (remainingSegments == 0)
         {
            mExpiredContexts.Add(assemblyID);
            return -1;
         }
         else
         {
            context.LastSegmentReceivedTime = DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond;
            return remainingSegments;
         }
      }

      [MethodImpl(MethodImplOptions.NoInlining)]
      public Datagram ReassembleDatagram(DatagramFactory factory, SegmentedData dgram)
      {
         ulong assemblyID = dgram.AssemblyID;
         ReassemblyContext context = mContexts[assemblyID];
         if (context.AssemblyByteCount == context.AssemblySegmentCount * context.Segments[0].Length)
         {
            mWriteStream.Position = 0;
            foreach (byte[] segment in context.Segments)
            {
               mWriteStream.Write(segment, 0, segment.Length);
            }
            mWriteStream.SetLength(context.AssemblyByteCount);
         }
         else
         {
            mWriteStream.SetLength(context.AssemblyByteCount);
            mWriteStream.Position = 0;
            foreach (byte[] segment in context.Segments)
            {
               mWriteStream.Write(segment, 0, segment.Length);
            }
         }

         mWriteStream.Position = 0;
         mStreamReader.GetReadDatagram<Datagram>(out Datagram rv);
         mContexts.Remove(assemblyID);
         return rv;
      }

      [MethodImpl(MethodImplOptions.NoInlining)]
      public void Update()
      {
         Int64 timestampMS = DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond;
         Int64 thresholdTimestampMS = timestampMS - kReassemblyGraceTimeMS;
         foreach (ReassemblyContext context in mContexts.Values)
         {
            if (context.LastSegmentReceivedTime < thresholdTimestampMS)
            {
               mExpiredContexts.Add(context.AssemblyID);
            }
         }
         foreach (ulong kExpiredID in mExpiredContexts)
         {
            mContexts.Remove(kExpiredID);
         }
         mExpiredContexts.Clear();
      }

      private class ReassemblyContext
      {
         [MethodImpl(MethodImplOptions.NoInlining)]
         public ReassemblyContext(ulong assemblyID, int assemblySegmentCount, int assemblyByteCount)
         {
            AssemblyID = assemblyID;
            AssemblySegmentCount = assemblySegmentCount;
            AssemblyByteCount = assemblyByteCount;
         }

         public readonly ulong   AssemblyID;
         public readonly int     AssemblySegmentCount;
         public readonly int     AssemblyByteCount;
         public byte[][]         Segments;
         public Int64            LastSegmentReceivedTime;
      }
   }
}
