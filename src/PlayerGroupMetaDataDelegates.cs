/*
 * Callbacks for global metadata updates, flagged when initial, and for per-player updates.
 */
namespace Carbon.Network
{
	public delegate void PlayerGroupGlobalMetaDataUpdateHandler(bool initialUpdate);
	public delegate void PlayerGroupPlayerMetaDataUpdateHandler(NetworkPlayerID playerID);
}
