#if CARBON

namespace Carbon.Network
{
	public class PlayerExitGameEvent : NetworkPlayerEventBase
	{
		public PlayerExitGameEvent(NetworkPlayerID playerID, ulong groupID)
			: base(playerID, groupID)
		{
		}
	}
}

#endif
