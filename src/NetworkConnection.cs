/*
 * Callbacks for a player connection opening, closing, disconnecting or delivering a message, each
 * keyed by player ID.
 */
namespace Carbon.Network
{
	public delegate void NetworkConnectionOpenHandler(NetworkPlayerID playerID);
	public delegate void NetworkConnectionCloseHandler(NetworkPlayerID playerID);
	public delegate void NetworkConnectionMessageReceiveHandler(NetworkPlayerID playerID, Message message);
	public delegate void NetworkConnectionDisconnectHandler(NetworkPlayerID playerID);
}
