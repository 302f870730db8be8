#if CARBON

namespace Carbon.Network
{
	public class GroupCreateEvent : NetworkEventBase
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

		public GroupCreateEvent(ulong groupID, PlayerGroupSetupStatus status)
			: base(groupID)
		{
			mStatus = status;
		}
	}
}

#endif
