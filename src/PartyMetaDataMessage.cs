#if CARBON

using Carbon.Core.IO.Streams;

namespace Carbon.Network
{
	public partial class PartyMetaDataMessage : PlayerGroupMetaDataMessageBase, IPartyMessage
	{
		public override MessageType UniqueType { get => MessageType.PartyMetaData; }

		public PartyMetaDataMessage(ulong destinationGroupID, PlayerGroupMetaDataType metaDataType)
			: base(destinationGroupID, metaDataType)
		{
		}

		public static Message ConstructMessage(BinaryStreamReader reader)
		{
			return new PartyMetaDataMessage(0uL, default(PlayerGroupMetaDataType));
		}
	}
}

#endif
