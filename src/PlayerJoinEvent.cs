#if CARBON

using Carbon.Core.IO.Streams;

namespace Carbon.Network
{
	public class PlayerJoinEvent : NetworkPlayerEventBase
	{
		JoinType mJoinType;

		public JoinType JoinType
		{
			get
			{
				return mJoinType;
			}
			private set
			{
				mJoinType = value;
			}
		}

		public PlayerJoinEvent(NetworkPlayerID playerID, ulong groupID, JoinType joinType)
			: base(playerID, groupID)
		{
			mJoinType = joinType;
		}
	}
}

#endif
