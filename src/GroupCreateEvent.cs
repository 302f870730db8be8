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
	}
}

#endif
