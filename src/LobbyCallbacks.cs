/*
 * Lobby join modes and delegates for countdown, loading, kicks and session start;
 * LobbySessionStart passes the session ID, its host, and each player paired with a peer
 * descriptor.
 */
using System.Collections.Generic;

namespace Carbon.Network
{
	public enum JoinType
	{
		Automatic,
		JoinRequest,
		JoinRequestAck
	}

	public delegate void LobbyCountdownHandler();
	public delegate void LobbyLoadingHandler(NetworkPlayerID playerID);
	public delegate void LobbyPlayerKickHandler(ulong groupID, NetworkPlayerID targetPlayerID);
	public delegate void LobbyLoadingCompleteHandler(NetworkPlayerID playerID, IPeerDescriptor peerIdentity);
	public delegate void LobbySessionStart(ulong sessionID, NetworkPlayerID sessionHost, IEnumerable<KeyValuePair<NetworkPlayerID, IPeerDescriptor>> players);
}
