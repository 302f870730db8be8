/*
 * Event carrying a player ID and a lobby ID for a lobby host migration, with a set-host delegate.
 */
namespace Carbon.Network
{
    public delegate void LobbySetHostHandler(ulong groupID, NetworkPlayerID targetPlayerID);

    public class LobbyHostMigrateEvent : NetworkPlayerEventBase
    {
        public LobbyHostMigrateEvent(NetworkPlayerID playerID, ulong lobbyID)
			: base(playerID, lobbyID)
        {
        }
    }
}
