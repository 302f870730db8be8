/*
 * Event and delegate reporting a player's ping value; the event keeps Ping and passes
 * ulong.MaxValue, the value of PlayerGroupBase.kAllGroupsID, to its base.
 */
namespace Carbon.Network
{
    public delegate void NetworkConnectionPingUpdateHandler(NetworkPlayerID playerID, int ping);

    public class ConnectionPingUpdateEvent : NetworkPlayerEventBase
    {
        public int Ping { get; private set; }

        public ConnectionPingUpdateEvent(NetworkPlayerID playerID, int ping)
			: base(playerID, ulong.MaxValue)
        {
            this.Ping = ping;
        }
    }
}
