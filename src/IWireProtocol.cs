/*
 * A wire protocol, identified by a one-byte ProtocolID, keeps one serialization context per
 * context key. Datagrams are queued and packed into packets within a packet budget, and received
 * packets are deserialized so their datagrams can be extracted through a factory.
 */
using System.Collections.Generic;

using Carbon.Core.Events;
using Carbon.Core.IO.Streams;

namespace Carbon.Network
{
	public interface IWireProtocol
	{
		byte					ProtocolID				{ get; }

		void					CreateSerializationContext( object contextKey );
		void					DestroySerializationContext( object contextKey );
		bool					IsContextActive( object contextKey );

		void					QueueForSerialization( object contextKey, Datagram datagram );
		bool					IsDataQueuedForSerialization( object contextKey );

		void					SerializePacket( object contextKey, BinaryStreamWriter packetWriter, uint packetBudget );
		bool					DeserializePacket( object contextKey, BinaryStreamReader packetReader );

		int						EnumerateExtractableDatagrams( object contextKey );

		void					ExtractDatagrams( object contextKey, DatagramFactory factory, ICollection<Datagram> outDatagrams );
	}
}
