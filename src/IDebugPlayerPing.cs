/*
 * Contract for filling caller-supplied dictionaries that map player IDs to integer ping values.
 */
using System.Collections.Generic;

namespace Carbon.Network
{
    public interface IDebugPlayerPing
    {
        void AddPlayerPings(Dictionary<NetworkPlayerID, int> playerPings);

        void AddPlayerVPings(Dictionary<NetworkPlayerID, int> playerPings);
    }
}
