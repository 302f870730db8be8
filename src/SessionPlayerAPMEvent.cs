namespace Carbon.Network
{
    /// <summary>
    /// Event to inform clients about player's APM (actions per minute).
    /// </summary>
    public class SessionPlayerAPMEvent : NetworkPlayerEventBase
    {
        /// <summary>
        /// actions per minute
        /// </summary>
        public int PlayerAPM { get; private set; }

        /// <summary>
        /// lobbyID is the group this APM value belongs to, and fromPlayerID is the player it
        /// describes.
        /// </summary>
        public SessionPlayerAPMEvent(int playerAPM, NetworkPlayerID fromPlayerID, ulong lobbyID)
			: base(fromPlayerID, lobbyID)
        {
            this.PlayerAPM = playerAPM;
        }
    }
}
