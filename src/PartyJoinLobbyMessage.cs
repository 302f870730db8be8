#if CARBON

using Carbon.Core.IO.Streams;

namespace Carbon.Network
{
	public partial class PartyJoinLobbyMessage : PlayerGroupMessageBase, IPartyMessage
	{
		public override MessageType UniqueType { get => MessageType.PartyJoinLobby; }

		ulong mLobbyIDToJoin;

		public ulong LobbyIDToJoin
		{
			get
			{
				return mLobbyIDToJoin;
			}
			private set
			{
				mLobbyIDToJoin = value;
			}
		}

		public PartyJoinLobbyMessage(ulong destinationGroupID, ulong lobbyIDToJoin)
			: base(destinationGroupID)
		{
			mLobbyIDToJoin = lobbyIDToJoin;
		}

		public static Message ConstructMessage(BinaryStreamReader reader)
		{
			return new PartyJoinLobbyMessage(0uL, 0uL);
		}

		public override void Write(BinaryStreamWriter writer)
		{
			base.Write(writer);

			writer.WriteUInt64(mLobbyIDToJoin);
		}

		public override void Read(BinaryStreamReader reader)
		{
			base.Read(reader);

			mLobbyIDToJoin = reader.ReadUInt64();
		}
	}
}

#endif
