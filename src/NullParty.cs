#if CARBON


namespace Carbon.Network
{
	public class NullParty : PlayerGroupMetaDataBase, IParty
	{
		bool mJoinable;

		public event PartyJoinLobbyHandler JoinLobby
		{
			add
			{
				mJoinLobby += value;
			}
			remove
			{
				mJoinLobby -= value;
			}
		}

		PartyJoinLobbyHandler mJoinLobby;

		public IPartyPersistentData PersistentData
		{
			get
			{
				return mPersistentData;
			}
			private set
			{
				mPersistentData = value;
			}
		}

		IPartyPersistentData mPersistentData;

		public override string GroupType
		{
			get
			{
				return "party";
			}
		}

		public override bool Joinable
		{
			set
			{
				mJoinable = value;
			}
		}

		public override void MigrateGroup(ulong newGroupID)
		{
			OnLobbyMigrate(newGroupID);
		}

		public override NetworkPlayerID GetPlayerByIndex(int playerIndex)
		{
			if (playerIndex != 0)
			{
				throw new InvalidPartyMetaDataException("There is only one player in a party. Index '{0}' is invalid.", playerIndex);
			}

			return NetworkGlobals.defaultPlayerID;
		}

		public void NotifyPlayersToJoinLobby(ulong newLobbyID)
		{
			SendMessageToAll(new PartyJoinLobbyMessage(LobbyID, newLobbyID));
		}

		void OnJoinLobby(ulong lobbyID)
		{
			if (mJoinLobby != null)
			{
				mJoinLobby(this, lobbyID);
			}
		}

		protected override void InternalClearEventHandlers()
		{
			mJoinLobby = null;
		}

		protected override void OnLobbyMessageReceive(NetworkPlayerID playerID, Message message)
		{
			if (message.UniqueType == MessageType.Party_JoinLobby)
			{
				OnJoinLobby(((PartyJoinLobbyMessage)message).LobbyIDToJoin);
			}
			else
			{
				base.OnLobbyMessageReceive(playerID, message);
			}
		}

		protected override IChatMessage CreateChatMessage(PlayerChatType chatType, string chatText, ulong destinationGroupID)
		{
			return new PartyChatMessage(destinationGroupID, chatType, chatText);
		}

		protected override PlayerGroupMetaDataMessageBase CreateMetaDataBaseMesage(PlayerGroupMetaDataType type, ulong destinationGroupID)
		{
			return new PartyMetaDataMessage(destinationGroupID, type);
		}
	}
}

#endif
