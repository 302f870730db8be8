namespace Carbon.Network
{
    /// <summary>
    /// Event to inform clients about player's Variance ping.
    /// </summary>
    public class SessionPlayerVariancePingEvent : NetworkPlayerEventBase
    {
        /// <summary>
        /// Variance ping value
        /// </summary>
        public int PlayerVariancePing { get; private set; }

        public SessionPlayerVariancePingEvent(int playerVariancePing, NetworkPlayerID fromPlayerID, ulong lobbyID)
			: base(fromPlayerID, lobbyID)
        {
            PlayerVariancePing = playerVariancePing;
        }
    }
}
