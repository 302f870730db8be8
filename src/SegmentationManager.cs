/*
 * Splits a serialized datagram into fixed-size SegmentedData pieces on the sending side and
 * rebuilds it from those pieces on the receiving side. A sender checks
 * EvaluateRequiresSegmentation against the MTU and, when the MTU is exceeded, enumerates
 * SegmentDatagram. A receiver passes each arriving piece to ProcessSegment, which files it under
 * its assembly ID. Once that returns -1, the receiver calls ReassembleDatagram, which concatenates
 * the pieces and deserializes them. Periodic Update calls drop assemblies that have received no
 * piece for longer than the grace time, and every call reuses the two fixed 64 KiB buffers.
 */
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
      /// <summary>
      /// Both fixed buffers hold this many bytes, and ProcessSegment rejects any assembly announced
      /// as larger.
      /// </summary>
      private const int kBufferSize = 65536;
      /// <summary>
      /// Milliseconds an incomplete assembly may go without a new segment before Update removes it.
      /// </summary>
      private readonly int kReassemblyGraceTimeMS;

      private readonly byte[] mWriteBuffer;
      private readonly byte[] mReadBuffer;

      private readonly MemoryStream mWriteStream;
      private readonly MemoryStream mReadStream;
      private readonly BinaryStreamWriter mStreamWriter;
      /// <summary>
      /// Writes into its own growable MemoryStream and is used only to measure serialized sizes, so
      /// measuring never touches the write buffer that segments are cut from.
      /// </summary>
      private readonly BinaryStreamWriter mStreamMeter;
      private readonly BinaryStreamReader mStreamReader;

      /// <summary>
      /// Pending assemblies keyed by assembly ID; an entry lives from its first segment until
      /// ReassembleDatagram or Update removes it.
      /// </summary>
      private Dictionary<ulong, ReassemblyContext> mContexts;
      /// <summary>
      /// Scratch list that Update fills and clears within each call.
      /// </summary>
      private List<ulong> mExpiredContexts;

      [MethodImpl(MethodImplOptions.NoInlining)]
      public SegmentationManager(int reassemblyGraceTimeMS)
      {
         kReassemblyGraceTimeMS = reassemblyGraceTimeMS;
         mWriteBuffer = new byte[kBufferSize];
         mReadBuffer = new byte[kBufferSize];
         // publiclyVisible is true so GetBuffer can hand back the array; a MemoryStream built over
         // a given array cannot grow past kBufferSize.
         mWriteStream = new MemoryStream(mWriteBuffer, 0, kBufferSize, true, true);
         mReadStream = new MemoryStream(mReadBuffer, 0, kBufferSize, true, true);
         mStreamWriter = new BinaryStreamWriter(mWriteStream);
         mStreamMeter = new BinaryStreamWriter(new MemoryStream());
         mStreamReader = new BinaryStreamReader(mReadStream);
         mContexts = new Dictionary<ulong, ReassemblyContext>();
         mExpiredContexts = new List<ulong>();
      }

      /// <summary>Writes the datagram's type ID and then the datagram, as ReassembleDatagram reads them back.</summary>
      [MethodImpl(MethodImplOptions.NoInlining)]
      private static void PutWriteBytes(BinaryStreamWriter writer, Datagram dgram)
      {
         writer.Write(dgram.DatagramType);
         dgram.Write(writer);
      }

      /// <summary>
      /// Gets the serialized size by resetting the writer's ByteOffset to 0, writing type ID and
      /// body, and reading ByteOffset back.
      /// </summary>
      [MethodImpl(MethodImplOptions.NoInlining)]
      private static long EvaluateSize(BinaryStreamWriter writer, Datagram dgram)
      {
         writer.ByteOffset = 0;
         PutWriteBytes(writer, dgram);
         return writer.ByteOffset;
      }

      [MethodImpl(MethodImplOptions.NoInlining)]
      public bool EvaluateRequiresSegmentation(Datagram dgram, int mtuSize)
      {
         // Compares the full serialized size, type ID included, so a 1500-byte result against an
         // mtuSize of 1400 returns true.
         return (EvaluateSize(mStreamMeter, dgram) > mtuSize);
      }

      /// <summary>
      /// Being an iterator, nothing here runs, not even the size check, until the caller starts
      /// enumerating. Each segment is copied out of the shared write buffer only when it is
      /// yielded, so enumeration must finish before another call writes into that buffer.
      /// </summary>
      [MethodImpl(MethodImplOptions.NoInlining)]
      public IEnumerable<SegmentedData> SegmentDatagram(DatagramFactory factory,
         Datagram dgram, int segmentSize)
      {
         if (EvaluateSize(mStreamWriter, dgram) <= segmentSize)
         {
            // The datagram goes back to the factory before the throw, so the caller must not use
            // it afterwards.
            factory.ReleaseDatagram(dgram);
            throw new InvalidOperationException("You shouldn't have called this function: this datagram fits in one segment.");
         }
         // Keeps the upper 32 bits of the datagram ID and fills the lower 32 with a random value;
         // e.g. ID 0x0000000500000009 keeps 0x00000005 on top.
         ulong assemblyID = (dgram.DatagramID & 0xFFFFFFFF00000000UL) | (uint)new Random().Next();

         // note: Wasted by SegmentedData, performance issue
         mWriteStream.Position = 0;
         PutWriteBytes(mStreamWriter, dgram);
         // Ceiling division: 3000 bytes with a segment size of 1200 gives (3000 + 1199) / 1200 = 3
         // segments.
         uint segmentCount = (uint)((mWriteStream.Position + segmentSize - 1) / segmentSize);

         byte[] writeBuffer = mWriteStream.GetBuffer();
         for(uint i = 0; i < segmentCount; ++i)
         {
            SegmentedData rv = factory.BuildDatagram<SegmentedData>();
            rv.AssemblyID = assemblyID;
            rv.SegmentIndex = checked((int)i);
            rv.SegmentCount = checked((int)segmentCount);
            rv.AssembledDataSize = checked((int)mWriteStream.Position);
            // Continuing the example, segment 2 starts at byte 2400 and takes min(1200, 3000 -
            // 2400) = 600 bytes; ToArray copies them so each segment owns its data.
            rv.SegmentData = new ArraySegment<byte>(writeBuffer, checked((int)i * segmentSize), (int)Math.Min(segmentSize, mWriteStream.Position - i * segmentSize)).ToArray();
            rv.SegmentDataSize = rv.SegmentData.Length;
            rv.DeliveryRequirement = dgram.Requirement;
            yield return rv;
         }
      }

      /// <summary>
      /// Returns how many segments are still missing, or -1 once every slot of the assembly is
      /// filled; throws InvalidDataException when the parameters are out of range or disagree with
      /// the pending assembly.
      /// </summary>
      [MethodImpl(MethodImplOptions.NoInlining)]
      public int ProcessSegment(SegmentedData dgram)
      {
         ulong assemblyID = dgram.AssemblyID;
         int assemblySegmentCount = dgram.SegmentCount;
         int assemblyByteCount = dgram.AssembledDataSize;
         // The segment count may not exceed the byte count because every segment carries at least
         // one byte; 3 segments for 3000 bytes pass, while 0 segments or 70000 bytes fail.
         if (assemblyByteCount <= 0 || assemblyByteCount > kBufferSize ||
             assemblySegmentCount <= 0 || assemblySegmentCount > assemblyByteCount ||
             dgram.SegmentData.Length > assemblyByteCount)
         {
            throw new InvalidDataException("Segment assembly parameters are out of range.");
         }
         // The first segment seen for an ID, whatever its index, creates the context from its own
         // count and size, and later segments must announce the same values.
         if (mContexts.TryGetValue(assemblyID, out ReassemblyContext context) == false)
         {
            mContexts.Add(assemblyID, context = new ReassemblyContext(
               assemblyID,
               assemblySegmentCount,
               assemblyByteCount) {
               Segments               = new byte[assemblySegmentCount][],
            });
         }

         else if (context.AssemblySegmentCount != assemblySegmentCount ||
                  context.AssemblyByteCount != assemblyByteCount)
         {
            throw new InvalidDataException("Segment assembly parameters do not match the pending assembly.");
         }

         int index = dgram.SegmentIndex;
         int remainingSegments = context.AssemblySegmentCount;
         byte[][] segments = context.Segments;
         if (index < 0 || index >= segments.Length)
         {
            throw new InvalidDataException("Segment index is out of range.");
         }
         // A duplicate segment is ignored and the first copy kept, so repeated delivery does not
         // change the count.
         if (segments[index] == null)
         {
            segments[index] = dgram.SegmentData;
         }
         // Recounts the filled slots on every call; with 3 segments and slots 0 and 2 filled, this
         // leaves 3 - 2 = 1.
         for (int i = segments.Length; i-- > 0;)
         {
            if (segments[i] != null)
            {
               remainingSegments -= 1;
            }
         }
         if (remainingSegments == 0)
         {
            return -1;
         }
         else
         {
            // The timestamp is refreshed only while segments are still missing, and Update
            // compares it against the grace time.
            context.LastSegmentReceivedTime = DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond;
            return remainingSegments;
         }
      }

      /// <summary>
      /// Must be called after ProcessSegment returned -1 for this assembly ID and before Update
      /// removes it, because the dictionary indexer throws for a missing key; Segments[0] is then
      /// non-null.
      /// </summary>
      [MethodImpl(MethodImplOptions.NoInlining)]
      public Datagram ReassembleDatagram(DatagramFactory factory, SegmentedData dgram)
      {
         ulong assemblyID = dgram.AssemblyID;
         ReassemblyContext context = mContexts[assemblyID];
         // True when every segment has the length of the first, e.g. 3 segments of 1000 bytes for
         // 3000; either way the segments are copied in index order into the read buffer.
         if (context.AssemblyByteCount == context.AssemblySegmentCount * context.Segments[0].Length)
         {
            mReadStream.Position = 0;
            foreach (byte[] segment in context.Segments)
            {
               mReadStream.Write(segment, 0, segment.Length);
            }
            // Trimming to the announced byte count hides bytes left from an earlier, longer
            // assembly.
            mReadStream.SetLength(context.AssemblyByteCount);
         }
         else
         {
            mReadStream.SetLength(context.AssemblyByteCount);
            mReadStream.Position = 0;
            foreach (byte[] segment in context.Segments)
            {
               mReadStream.Write(segment, 0, segment.Length);
            }
         }

         mReadStream.Position = 0;
         // The factory is given the reader positioned at the type ID that PutWriteBytes wrote
         // first, and Read then takes the body.
         Datagram rv = factory.BuildDatagram(mStreamReader);
         rv.Read(mStreamReader);
         // The context is removed only after a successful read; if Read throws, the entry stays
         // until Update expires it.
         mContexts.Remove(assemblyID);
         return rv;
      }

      [MethodImpl(MethodImplOptions.NoInlining)]
      public void Update()
      {
         // Same millisecond clock as ProcessSegment; with a grace time of 5000 at time 20000,
         // contexts last fed before 15000 expire.
         Int64 timestampMS = DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond;
         Int64 thresholdTimestampMS = timestampMS - kReassemblyGraceTimeMS;
         foreach (ReassemblyContext context in mContexts.Values)
         {
            // A context whose timestamp was never set still holds 0, falls below any positive
            // threshold and goes on the next call.
            if (context.LastSegmentReceivedTime < thresholdTimestampMS)
            {
               mExpiredContexts.Add(context.AssemblyID);
            }
         }
         // IDs are removed in a second pass so the dictionary is not modified while its values are
         // enumerated.
         foreach (ulong expiredID in mExpiredContexts)
         {
            mContexts.Remove(expiredID);
         }
         mExpiredContexts.Clear();
      }

      /// <summary>
      /// Per-assembly state: one byte-array slot per segment index, null until that segment
      /// arrives.
      /// </summary>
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
