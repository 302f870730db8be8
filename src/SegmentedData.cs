/*
 * Serializes a datagram that holds a block of bytes together with an assembly ID, a total size, a
 * segment count and a segment index. It also carries delivery settings, which the datagram then
 * reports as its own. Only the channel is fixed, always OutOfBand; requirement, timescale and
 * tenancy come from the public fields set by whoever builds the instance.
 */
namespace Carbon.Network
{
    using Carbon.Core.IO.Streams;
    using Carbon.Core;
    using System;
    using System.Collections.Concurrent;
    using System.IO.Compression;
    using System.Runtime.CompilerServices;

    internal sealed class SegmentedData : ConcreteDatagram<SegmentedData>
    {
        /// <summary>
        /// Requirement, Timescale and TenancyAttribute return these fields, so each instance can
        /// carry its own delivery settings while all share one channel.
        /// </summary>
        public DatagramDeliveryRequirement DeliveryRequirement;
        public DatagramDeliveryTimescale   DeliveryTimescale;
        public DatagramTenancyAttribute    Tenancy;
        public UInt64                      AssemblyID;
        public Int32                       AssembledDataSize;
        public Int32                       SegmentCount;
        public Int32                       SegmentIndex;
        public Int32                       SegmentDataSize;
        public Byte[]                      SegmentData;

        public override DatagramDeliveryRequirement Requirement
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return this.DeliveryRequirement;
            }
        }

        public override DatagramDeliveryTimescale Timescale
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return this.DeliveryTimescale;
            }
        }

        public override DataChannel Channel
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return DataChannel.OutOfBand;
            }
        }

        public override DatagramTenancyAttribute TenancyAttribute
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return this.Tenancy;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Write(BinaryStreamWriter writer)
        {
            base.Write(writer);
            // The three enums travel as single bytes and come back by casting the byte read, so
            // their values must fit in a byte.
            writer.Write((byte)this.DeliveryRequirement);
            writer.Write((byte)this.DeliveryTimescale);
            writer.Write((byte)this.Tenancy);
            writer.Write(this.AssemblyID);
            writer.Write(this.AssembledDataSize);
            writer.Write(this.SegmentCount);
            writer.Write(this.SegmentIndex);
            // Read takes SegmentDataSize bytes right after this value, so it must match what
            // writing SegmentData puts on the stream, or every later read falls out of step.
            writer.Write(this.SegmentDataSize);
            writer.Write(this.SegmentData);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Read(BinaryStreamReader reader)
        {
            base.Read(reader);
            this.DeliveryRequirement = (DatagramDeliveryRequirement)
                                        reader.ReadByte();
            this.DeliveryTimescale   = (DatagramDeliveryTimescale)
                                        reader.ReadByte();
            this.Tenancy             = (DatagramTenancyAttribute)
                                        reader.ReadByte();

            this.AssemblyID          = reader.ReadUInt64();
            this.AssembledDataSize   = reader.ReadInt32();
            this.SegmentCount        = reader.ReadInt32();
            this.SegmentIndex        = reader.ReadInt32();
            this.SegmentDataSize     = reader.ReadInt32();
            // Field order mirrors Write exactly: base header, three enum bytes, the UInt64
            // assembly ID, four Int32 values, then the data bytes.
            this.SegmentData         = reader.ReadBytes(this.SegmentDataSize);
        }
    }
}
