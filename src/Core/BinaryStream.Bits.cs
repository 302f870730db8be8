using System;
using System.IO;
using System.Text;

namespace Carbon.Core.IO.Streams
{
    /// <summary>
    /// How a BinaryStreamWriter with its own growable stream is set up.
    /// </summary>
    public struct BinaryStreamWriterConfiguration
    {
    }

    /// <summary>
    /// Bit lengths for variable-length bit fields.
    /// </summary>
    public static class EliasGammaWriter
    {
        /// <summary>
        /// The number of bits up to and including the highest set bit (0 for 0).
        /// </summary>
        public static byte GetBitLength(uint value) => (byte)(32 - System.Numerics.BitOperations.LeadingZeroCount(value));
    }

    public partial class BinaryStreamWriter
    {
        public BinaryStreamWriter(BinaryStreamWriterConfiguration configuration) : this(new MemoryStream()) { }

        /// <summary>
        /// Writes into size bytes of buffer from offset. When bitPacked, booleans take one bit and
        /// integers their width in bits, with no byte alignment between them; byte ranges start on
        /// the next whole byte. ByteOffset counts every byte that holds written bits.
        /// </summary>
        public BinaryStreamWriter(byte[] buffer, int offset, int size, bool bitPacked)
        {
            Stream = new MemoryStream(buffer, offset, size, true, true);
            mWriter = bitPacked ? new BitPackingBinaryWriter(Stream) : new BinaryWriter(Stream, Encoding.UTF8, leaveOpen: true);
        }

        /// <summary>
        /// The low bitCount bits of value (whole bytes, low byte first, when not bit-packed).
        /// </summary>
        public void WriteBits(uint value, uint bitCount)
        {
            if (mWriter is BitPackingBinaryWriter bits)
            {
                bits.WriteBits(value, (int)bitCount);
                return;
            }

            for (var shift = 0; shift < bitCount; shift += 8)
                Write((byte)(value >> shift));
        }

        /// <summary>
        /// The value in as many bits as EliasGammaWriter.GetBitLength gives; the reader must know
        /// that length.
        /// </summary>
        public void WriteBits(uint value) => WriteBits(value, EliasGammaWriter.GetBitLength(value));
    }

    public partial class BinaryStreamReader
    {
        /// <summary>
        /// Reads size bytes of buffer from offset, bit-packed as the bit-packed writer writes.
        /// </summary>
        public BinaryStreamReader(byte[] buffer, int offset, int size, bool bitPacked)
        {
            Stream = new MemoryStream(buffer, offset, size, false, true);
            mReader = bitPacked ? new BitPackingBinaryReader(Stream) : new BinaryReader(Stream, Encoding.UTF8, leaveOpen: true);
        }

        /// <summary>
        /// Reads bitCount (at most 32) bits as WriteBits wrote them.
        /// </summary>
        public uint ReadBits32(uint bitCount)
        {
            if (mReader is BitPackingBinaryReader bits)
                return (uint)bits.ReadBits((int)bitCount);

            uint value = 0;
            for (var shift = 0; shift < bitCount; shift += 8)
                value |= (uint)ReadByte() << shift;
            return value;
        }
    }

    /// <summary>
    /// Writes bit fields through the stream as they come: the byte being filled is written at
    /// once, and the stream stands just past it. A byte range, a write of another type or a move
    /// of the stream position starts the next bits on a new byte.
    /// </summary>
    internal sealed class BitPackingBinaryWriter : BinaryWriter
    {
        private long mPartialIndex = -1;
        private int mPartialBits;
        private byte mPartial;

        public BitPackingBinaryWriter(Stream output) : base(output, Encoding.UTF8, leaveOpen: true) { }

        public void WriteBits(ulong value, int bitCount)
        {
            while (bitCount > 0)
            {
                if (mPartialBits == 0 || OutStream.Position != mPartialIndex + 1)
                {
                    mPartialIndex = OutStream.Position;
                    mPartialBits = 0;
                    mPartial = 0;
                }
                else
                {
                    OutStream.Position = mPartialIndex;
                }

                var take = Math.Min(8 - mPartialBits, bitCount);
                mPartial |= (byte)((value & ((1UL << take) - 1)) << mPartialBits);
                OutStream.WriteByte(mPartial);

                mPartialBits = (mPartialBits + take) & 7;
                value >>= take;
                bitCount -= take;
            }
        }

        public override void Write(bool value) => WriteBits(value ? 1UL : 0UL, 1);
        public override void Write(byte value) => WriteBits(value, 8);
        public override void Write(ushort value) => WriteBits(value, 16);
        public override void Write(int value) => WriteBits((uint)value, 32);
        public override void Write(uint value) => WriteBits(value, 32);
        public override void Write(long value) => WriteBits((ulong)value, 64);
        public override void Write(ulong value) => WriteBits(value, 64);

        public override void Write(byte[] buffer)
        {
            mPartialBits = 0;
            base.Write(buffer);
        }

        public override void Write(byte[] buffer, int index, int count)
        {
            mPartialBits = 0;
            base.Write(buffer, index, count);
        }

        public override void Write(ReadOnlySpan<byte> buffer)
        {
            mPartialBits = 0;
            base.Write(buffer);
        }
    }

    /// <summary>
    /// Reads what BitPackingBinaryWriter writes.
    /// </summary>
    internal sealed class BitPackingBinaryReader : BinaryReader
    {
        private long mPartialIndex = -1;
        private int mPartialBits;
        private byte mPartial;

        public BitPackingBinaryReader(Stream input) : base(input, Encoding.UTF8, leaveOpen: true) { }

        public ulong ReadBits(int bitCount)
        {
            ulong value = 0;
            var shift = 0;
            while (bitCount > 0)
            {
                if (mPartialBits == 0 || BaseStream.Position != mPartialIndex + 1)
                {
                    mPartialIndex = BaseStream.Position;
                    var next = BaseStream.ReadByte();
                    if (next < 0)
                        throw new EndOfStreamException();
                    mPartial = (byte)next;
                    mPartialBits = 0;
                }

                var take = Math.Min(8 - mPartialBits, bitCount);
                value |= (ulong)((mPartial >> mPartialBits) & ((1 << take) - 1)) << shift;

                mPartialBits = (mPartialBits + take) & 7;
                shift += take;
                bitCount -= take;
            }
            return value;
        }

        public override bool ReadBoolean() => ReadBits(1) != 0;
        public override byte ReadByte() => (byte)ReadBits(8);
        public override ushort ReadUInt16() => (ushort)ReadBits(16);
        public override int ReadInt32() => (int)ReadBits(32);
        public override uint ReadUInt32() => (uint)ReadBits(32);
        public override long ReadInt64() => (long)ReadBits(64);
        public override ulong ReadUInt64() => ReadBits(64);

        public override int Read(byte[] buffer, int index, int count)
        {
            mPartialBits = 0;
            return base.Read(buffer, index, count);
        }

        public override byte[] ReadBytes(int count)
        {
            mPartialBits = 0;
            return base.ReadBytes(count);
        }
    }
}
