/*
 * Defines the surrender states, a delegate for a surrender ending the game, and a delegate for a
 * vote starting or ending. The event carries one player's surrender state, team ID and update flag
 * for a lobby.
 */
namespace Carbon.Network
{
    /// <summary>
    /// SessionPlayerSurrenderVoteMessage sends these as their int value, so reordering members
    /// changes what peers decode.
    /// </summary>
    public enum SurrenderState
    {
        Standby,
        Accept,
        Reject,
        VoteStart,
        VoteEnd,
        SurrenderGameOver,
    }

    public delegate void SessionSurrenderGame(NetworkPlayerID winner, NetworkPlayerID loser, bool isMoreTwoTeams);

    public delegate void SessionSurrenderStartEndHandler(bool hasStart, int surrenderTeamID);

    /// <summary>
    /// Event to inform clients about a player's surrender vote.
    /// </summary>
    public class SessionPlayerSurrenderVoteEvent : NetworkPlayerEventBase
    {
        public SurrenderState SurrenderState { get; private set; }

        public int TeamID { get; private set; }

        public bool UpdateData { get; private set; }

        /// <summary>
        /// Argument order is team, state and flag, followed by the sender and the lobby passed to
        /// the base.
        /// </summary>
        public SessionPlayerSurrenderVoteEvent(int teamID, SurrenderState surrenderState, bool updateData, NetworkPlayerID fromPlayerID, ulong lobbyID)
			: base(fromPlayerID, lobbyID)
        {
            TeamID = teamID;
            this.SurrenderState = surrenderState;
            UpdateData = updateData;
        }
    }
}
