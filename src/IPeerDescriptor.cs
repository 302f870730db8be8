/*
 * A peer descriptor names a player and its protocol and version, serializes to binary streams, and
 * compares equal with other descriptors or with a string-only prototype.
 */
using System;

using Carbon.Core.IO.Streams;

namespace Carbon.Network
{
	public interface IPeerDescriptorPrototype
	{
		string Descriptor { get; }
	}

	public interface IPeerDescriptor : IEquatable<IPeerDescriptorPrototype>
									 , IEquatable<IPeerDescriptor>
									 , IBinaryStreamSerializable
	{
		string				Protocol			{ get; }
		string				ProtocolVersion		{ get; }

		NetworkPlayerID		PlayerID			{ get; }
		string				PlayerName			{ get; }

		IPeerDescriptorPrototype	ExtractPrototype	();
	}
}
