using System.Collections.Generic;

namespace Carbon.Network
{
    /// <summary>
    /// Event arguments indicating a client has received notification that a session has started.
    /// </summary>
    public class LobbySessionStartEvent : NetworkPlayerEventBase
    {
        /// <summary>
        /// Unique identifier for the session.
        /// </summary>
        /// <value>A unique identifier for the session.</value>
        public ulong SessionID { get; private set; }

        /// <summary>
        /// <c>NetworkPlayerID</c> of the session host.
        /// </summary>
        /// <value>A <c>NetworkPlayerID</c> of the session host.</value>
        public NetworkPlayerID SessionHost { get; private set; }

        /// <summary>
        /// Dictionary of members in the session mapping <c>NetworkPlayerID</c> to <c>PeerDescriptor</c>.
        /// </summary>
        /// <value>Dictionary of members in the session mapping <c>NetworkPlayerID</c> to <c>PeerDescriptor</c>.</value>
        public Dictionary<NetworkPlayerID, IPeerDescriptor> SessionMembers { get; private set; }

        public LobbySessionStartEvent(NetworkPlayerID playerID, ulong lobbyID, ulong sessionID, NetworkPlayerID sessionHost, Dictionary<NetworkPlayerID, IPeerDescriptor> sessionMembers)
            : base(playerID, lobbyID)
        {
            this.SessionID = sessionID;
            this.SessionHost = sessionHost;
            this.SessionMembers = sessionMembers;
        }
    }
}
