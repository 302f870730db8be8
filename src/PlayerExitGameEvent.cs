#if CARBON

namespace Carbon.Network
{
	public class PlayerExitGameEvent : NetworkPlayerEventBase
	{
	}
}

#endif
