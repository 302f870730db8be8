#if CARBON

using Carbon.Core.IO.Streams;

namespace Carbon.Network
{
	public partial class PartyMetaDataMessage : PlayerGroupMetaDataMessageBase, IPartyMessage
	{
		public override MessageType UniqueType { get => MessageType.Party_MetaData; }

		public static Message ConstructMessage(BinaryStreamReader reader)
		{
			PartyMetaDataMessage partyMetaDataMessage;
			partyMetaDataMessage = new PartyMetaDataMessage(0uL, default(PlayerGroupMetaDataType));

			partyMetaDataMessage.Read(reader);

			return partyMetaDataMessage;
		}
	}
}

#endif
