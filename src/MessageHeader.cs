/*
 * Frames a message with a 6-byte header: a 2-byte message type followed by a 4-byte signed length.
 * CanRead lets callers check that a whole header is buffered before Read consumes it.
 */
namespace Carbon.Network
{
	using System.Runtime.CompilerServices;
	using System.Runtime.InteropServices;
	using Core.IO.Streams;

	#region Usings

	#endregion

	internal class MessageHeader : IBinaryStreamSerializable
	{
		#region Constants

		public const int MaxMessageSize = 32768;

		#endregion

		#region Fields

		private MessageType mMessageType;

		private int mNumDataBytes;

		#endregion

		#region Properties

		public MessageType MessageType
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get => this.mMessageType;
			[MethodImpl(MethodImplOptions.NoInlining)]
			set => this.mMessageType = value;
		}

		public int NumDataBytes
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get => this.mNumDataBytes;
			[MethodImpl(MethodImplOptions.NoInlining)]
			set => this.mNumDataBytes = value;
		}

		#endregion

		#region Methods

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Write(BinaryStreamWriter writer)
		{
			// The enum is narrowed to ushort, so only its low 16 bits are written.
			writer.Write((ushort)this.MessageType);
			writer.Write(this.NumDataBytes);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool CanRead(BinaryStreamReader reader)
		{
			// Checks that a whole header is available before Read is called. The size is the
			// 2 bytes of MessageType (a ushort enum) plus 4 bytes for the length.
			return reader.BytesLeft >= sizeof(ushort) + sizeof(int);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Read(BinaryStreamReader reader)
		{
			// The cast keeps any 16-bit value, including ones MessageType does not define. The
			// length is taken as written, so callers handle unusual values.
			this.MessageType = (MessageType)reader.ReadUInt16();
			this.NumDataBytes = reader.ReadInt32();
		}

		#endregion
	}
}
