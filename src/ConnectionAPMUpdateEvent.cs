/*
 * Event and delegate signalling an APM update for one player; the base receives ulong.MaxValue as
 * its group argument.
 */
namespace Carbon.Network
{
    public delegate void NetworkConnectionAPMUpdateHandler(NetworkPlayerID playerID);

    public class ConnectionAPMUpdateEvent : NetworkPlayerEventBase
    {
        public ConnectionAPMUpdateEvent(NetworkPlayerID playerID)
			: base(playerID, ulong.MaxValue)
        {
        }
    }
}
