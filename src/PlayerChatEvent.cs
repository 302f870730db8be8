#if CARBON

namespace Carbon.Network
{
	public class PlayerChatEvent : NetworkPlayerEventBase
	{
		PlayerChatType mChatType;

		string mChatText;

		public PlayerChatType ChatType
		{
			get
			{
				return mChatType;
			}
			private set
			{
				mChatType = value;
			}
		}

		public string ChatText
		{
			get
			{
				return mChatText;
			}
			private set
			{
				mChatText = value;
			}
		}

		public PlayerChatEvent(NetworkPlayerID playerID, ulong groupID, PlayerChatType chatType, string chatText)
			: base(playerID, groupID)
		{
			mChatType = chatType;
			mChatText = chatText;
		}
	}
}

#endif
