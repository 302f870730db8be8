using System;
using System.IO;
using System.Text;

namespace Carbon.Core.IO.Streams
{
    /// <summary>
    /// An object that writes itself to and reads itself back from a binary stream.
    /// </summary>
    public interface IBinaryStreamSerializable
    {
        void Write(BinaryStreamWriter writer);
        void Read(BinaryStreamReader reader);
    }

    /// <summary>
    /// Little-endian writer over a MemoryStream.
    /// </summary>
    public partial class BinaryStreamWriter : IDisposable
    {
        private readonly BinaryWriter mWriter;

        public BinaryStreamWriter() : this(new MemoryStream()) { }

        public BinaryStreamWriter(MemoryStream stream)
        {
            Stream = stream;
            mWriter = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true);
        }

        public MemoryStream Stream { get; }

        /// <summary>
        /// The write position within the stream.
        /// </summary>
        public long ByteOffset
        {
            get => Stream.Position;
            set => Stream.Position = value;
        }

        public void Write(byte value) => mWriter.Write(value);
        public void Write(bool value) => mWriter.Write(value);
        public void Write(ushort value) => mWriter.Write(value);
        public void Write(int value) => mWriter.Write(value);
        public void Write(uint value) => mWriter.Write(value);
        public void Write(long value) => mWriter.Write(value);
        public void Write(ulong value) => mWriter.Write(value);
        public void Write(Guid value) => mWriter.Write(value.ToByteArray());
        public void Write(byte[] value) => mWriter.Write(value);
        public void Write(IBinaryStreamSerializable value) => value.Write(this);

        public void WriteByte(byte value) => Write(value);
        public void WriteUInt8(byte value) => Write(value);
        public void WriteBoolean(bool value) => Write(value);
        public void WriteUInt16(ushort value) => Write(value);
        public void WriteInt32(int value) => Write(value);
        public void WriteUInt32(uint value) => Write(value);
        public void WriteUInt64(ulong value) => Write(value);
        public void WriteGuid(Guid value) => Write(value);

        public void WriteByteRange(byte[] data, int offset, int count) => mWriter.Write(data, offset, count);

        /// <summary>
        /// Big-endian (network order) 16-bit value.
        /// </summary>
        public void WriteBE(int value)
        {
            Write((byte)(value >> 8));
            Write((byte)value);
        }

        /// <summary>
        /// The string's UTF-8 bytes, with no length.
        /// </summary>
        public void WriteUTF8(string value) => Write(Encoding.UTF8.GetBytes(value));

        /// <summary>
        /// A length-prefixed UTF-8 string, cut to at most maxLength characters.
        /// </summary>
        public void WriteString(string value, int maxLength = int.MaxValue)
        {
            value = value ?? string.Empty;
            mWriter.Write(value.Length > maxLength ? value.Substring(0, maxLength) : value);
        }

        /// <summary>
        /// Writes the array's length, then lets writeData write its content.
        /// </summary>
        public void WritePrefixedArray(Action<byte[]> writeData, byte[] data)
        {
            Write(data.Length);
            writeData(data);
        }

        public void Dispose() => mWriter.Dispose();
    }

    /// <summary>
    /// Little-endian reader over a MemoryStream.
    /// </summary>
    public partial class BinaryStreamReader : IDisposable
    {
        private readonly BinaryReader mReader;

        public BinaryStreamReader(MemoryStream stream)
        {
            Stream = stream;
            mReader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true);
        }

        public MemoryStream Stream { get; }

        /// <summary>
        /// The read position within the stream.
        /// </summary>
        public long ByteOffset
        {
            get => Stream.Position;
            set => Stream.Position = value;
        }

        /// <summary>
        /// Bytes between the read position and the end of the stream.
        /// </summary>
        public long BytesAvailable => Stream.Length - Stream.Position;
        public long BytesLeft => BytesAvailable;

        public byte ReadByte() => mReader.ReadByte();
        public bool ReadBoolean() => mReader.ReadBoolean();
        public ushort ReadUInt16() => mReader.ReadUInt16();
        public int ReadInt32() => mReader.ReadInt32();
        public uint ReadUInt32() => mReader.ReadUInt32();
        public long ReadInt64() => mReader.ReadInt64();
        public ulong ReadUInt64() => mReader.ReadUInt64();
        public Guid ReadGuid() => new Guid(ReadBytes(16));

        public byte[] ReadBytes(int count)
        {
            var bytes = mReader.ReadBytes(count);
            if (bytes.Length != count)
                throw new EndOfStreamException();
            return bytes;
        }

        /// <summary>
        /// Fills count bytes of buffer from offset; fails at the end of the stream.
        /// </summary>
        public void Read(byte[] buffer, int offset, int count)
        {
            if (mReader.Read(buffer, offset, count) != count)
                throw new EndOfStreamException();
        }

        /// <summary>
        /// Big-endian (network order) 16-bit value.
        /// </summary>
        public ushort ReadUInt16BE() => (ushort)(ReadByte() << 8 | ReadByte());

        /// <summary>
        /// A length-prefixed UTF-8 string, as WriteString writes it.
        /// </summary>
        public string ReadString() => mReader.ReadString();

        /// <summary>
        /// Reads an array's length and content, as WritePrefixedArray writes them, and builds the
        /// object from the content.
        /// </summary>
        public T ReadPrefixedObject<T>(Func<byte[], T> build) => build(ReadBytes(ReadInt32()));

        public void Dispose() => mReader.Dispose();
    }
}
