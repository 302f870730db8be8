#if CARBON

namespace Carbon.Network
{
	public class GroupMigrateEvent : NetworkEventBase
	{
		ulong mNewGroupID;

		public ulong NewGroupID
		{
			get
			{
				return mNewGroupID;
			}
			private set
			{
				mNewGroupID = value;
			}
		}

		public GroupMigrateEvent(ulong groupID, ulong newGroupID)
			: base(groupID)
		{
			mNewGroupID = newGroupID;
		}
	}
}

#endif
