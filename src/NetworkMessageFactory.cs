namespace Carbon.Network
{
	using System.Collections.Generic;
	using System.Diagnostics;
	using Core.IO.Streams;

	/// <summary>
	/// Rebuilds messages from streams: each registered message type maps to the message class's
	/// ConstructMessage, which returns an empty instance that the factory then fills with Read.
	/// </summary>
	public class NetworkMessageFactory
	{
		public delegate Message MessageConstructor(BinaryStreamReader reader);

		private readonly Dictionary<MessageType, MessageConstructor> mConstructors = new Dictionary<MessageType, MessageConstructor>();

		public void RegisterMessageType(MessageType messageType, MessageConstructor constructor)
		{
			mConstructors[messageType] = constructor;
		}

		public void DeregisterMessageType(MessageType messageType)
		{
			mConstructors.Remove(messageType);
		}

		/// <summary>
		/// Writes a MessageHeader (the message type and the body length) and then the message
		/// body, as ConstructMessageFromStream reads them.
		/// </summary>
		public static void WriteMessageToStream(BinaryStreamWriter writer, Message message)
		{
			var header = new MessageHeader();
			header.MessageType = message.UniqueType;

			// The body length is known only once the body is written, so the header is written
			// again over itself afterwards.
			long headerOffset = writer.ByteOffset;
			header.Write(writer);
			long bodyOffset = writer.ByteOffset;
			message.Write(writer);
			long endOffset = writer.ByteOffset;

			header.NumDataBytes = (int)(endOffset - bodyOffset);
			writer.ByteOffset = headerOffset;
			header.Write(writer);
			writer.ByteOffset = endOffset;
		}

		/// <summary>
		/// Reads a MessageHeader and then the body of the message it names. A type that is not
		/// registered is logged, its body is skipped, and null is returned, as the
		/// DatagramFactory does for a datagram type it cannot build.
		/// </summary>
		public Message ConstructMessageFromStream(BinaryStreamReader reader)
		{
			var header = new MessageHeader();
			if (!header.CanRead(reader))
			{
				Trace.TraceWarning($"[NetworkMessageFactory]: [ConstructMessageFromStream]: the stream holds no whole message header.");
				return null;
			}
			header.Read(reader);

			MessageConstructor constructor;
			if (!mConstructors.TryGetValue(header.MessageType, out constructor))
			{
				Trace.TraceWarning($"[NetworkMessageFactory]: [ConstructMessageFromStream]: couldn't find a constructor for message type {header.MessageType}.");
				reader.ByteOffset += header.NumDataBytes;
				return null;
			}

			var message = constructor(reader);
			message.Read(reader);
			return message;
		}
	}
}
