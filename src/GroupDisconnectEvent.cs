#if CARBON

namespace Carbon.Network
{
	public class GroupDisconnectEvent : NetworkEventBase
	{
	}
}

#endif
