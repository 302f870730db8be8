namespace Carbon.Network
{
	using System.Collections.Generic;
	using Core.IO.Streams;

	/// <summary>
	/// Rebuilds messages from streams: each registered message type maps to the message class's
	/// ConstructMessage.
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

		public bool IsRegistered(MessageType messageType)
		{
			return mConstructors.ContainsKey(messageType);
		}
	}
}
