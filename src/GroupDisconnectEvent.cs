#if CARBON

namespace Carbon.Network
{
	public class GroupDisconnectEvent : NetworkEventBase
	{
		public GroupDisconnectEvent(ulong groupID)
			: base(groupID)
		{
		}
	}
}

#endif
