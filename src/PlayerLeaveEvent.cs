#if CARBON

namespace Carbon.Network
{
	public class PlayerLeaveEvent : NetworkPlayerEventBase
	{
		PlayerGroupLeaveReason mReason;

		public PlayerGroupLeaveReason Reason
		{
			get
			{
				return mReason;
			}
			private set
			{
				mReason = value;
			}
		}

		public PlayerLeaveEvent(NetworkPlayerID playerID, ulong groupID, PlayerGroupLeaveReason reason)
			: base(playerID, groupID)
		{
			mReason = reason;
		}
	}
}

#endif
