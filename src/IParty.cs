/*
 * A party is a metadata-carrying player group that can tell its players to join a lobby, announced
 * through JoinLobby.
 */
namespace Carbon.Network
{
	public delegate void PartyJoinLobbyHandler(ulong lobbyID);

	public interface IParty : IPlayerGroupMetaData
	{
		event PartyJoinLobbyHandler JoinLobby;

		IPartyPersistentData PersistentData { get; }

		void NotifyPlayersToJoinLobby(ulong newLobbyID);
	}
}
