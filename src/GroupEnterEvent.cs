#if CARBON

namespace Carbon.Network
{
	public class GroupEnterEvent : NetworkEventBase
	{
		PlayerGroupSetupStatus mStatus;

		public PlayerGroupSetupStatus Status
		{
			get
			{
				return mStatus;
			}
			private set
			{
				mStatus = value;
			}
		}

		public GroupEnterEvent(ulong groupID, PlayerGroupSetupStatus status)
			: base(groupID)
		{
			mStatus = status;
		}
	}
}

#endif
