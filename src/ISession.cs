/*
 * A session is a player group in play: it tracks the starting player count, whether everyone is
 * connected and who is unreachable, and sends game messages to one or all players, raising
 * GameMessageReceived on receipt.
 */
using System.Collections.Generic;

namespace Carbon.Network
{
	public delegate void SessionGameMessageHandler(NetworkPlayerID playerID, SessionGameMessageBase msg);

	public interface ISession : IPlayerGroup
	{
		event SessionGameMessageHandler GameMessageReceived;

		long WorstCaseLatencyMS { get; }
		int NumStartingPlayers { get; }

		bool AllPlayersConnected { get; }

		void SetFullyConnectedToPlayer(NetworkPlayerID player);

		IEnumerable<NetworkPlayerID> UnreachablePlayers { get; }

		void StartGame();
		void ExitGame();

		void Tick();

		bool SendGameMessageToAllPlayers(SessionGameMessageBase msg);

		bool SendGameMessageToPlayer(NetworkPlayerID playerID, SessionGameMessageBase msg);
	}
}
