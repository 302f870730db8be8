/*
 * Event asking a party to join a lobby. The party ID is the destination group, and LobbyIDToJoin
 * names the lobby.
 */
namespace Carbon.Network
{
	using System.Runtime.CompilerServices;

	public class PartyJoinLobbyEvent : NetworkEventBase
	{
		#region Properties

		public ulong LobbyIDToJoin
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get;
			[MethodImpl(MethodImplOptions.NoInlining)]
			private set;
		}

		#endregion

		public PartyJoinLobbyEvent(ulong partyID, ulong lobbyIDToJoin)
			: base(partyID)
		{
			this.LobbyIDToJoin = lobbyIDToJoin;
		}
	}
}
