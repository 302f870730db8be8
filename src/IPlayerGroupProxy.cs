/*
 * Declares the contract and the delegates for a player-group proxy. It covers membership
 * (MemberIDs, MaxMemberCount, IsClosed), the lifecycle calls Create, Join, Leave and Kick, and
 * sending to one member or to all. Events report group creation, joins, leaves, host migration and
 * other messages. ConnectionManagerGroupProxy carries this over a connection manager, while
 * NullPlayerGroupProxy keeps it local.
 */
using Carbon.Core.Collections;

namespace Carbon.Network
{
    public delegate void PlayerGroupProxyGroupCreatedHandler(ulong groupID);

    public delegate void PlayerGroupProxyHostMigratedHandler(ulong groupID, NetworkPlayerID preHost, NetworkPlayerID newHost);

    public delegate void PlayerGroupProxyPlayerJoinHandler(NetworkPlayerID playerID);

    public delegate void PlayerGroupProxyPlayerLeaveHandler(NetworkPlayerID playerID);

    public delegate void PlayerGroupProxyPlayerMessageHandler(NetworkPlayerID playerID, Message msg);

    /// <summary>
    /// Control interface to handle a group of players.
    /// </summary>
    public interface IPlayerGroupProxy
    {
        bool IsClosed { get; set; }

        Collection<NetworkPlayerID> MemberIDs { get; }

        int MaxMemberCount { get; set; }

        event PlayerGroupProxyGroupCreatedHandler OnGroupCreated;
        event PlayerGroupProxyPlayerJoinHandler OnPlayerJoin;
        event PlayerGroupProxyPlayerLeaveHandler OnPlayerLeave;
        event PlayerGroupProxyPlayerMessageHandler OnPlayerMessage;
        event PlayerGroupProxyHostMigratedHandler OnHostMigrated;

        /// <summary>
        /// In ConnectionManagerGroupProxy this only sends a request to the host; the membership
        /// change arrives later through OnPlayerJoin.
        /// </summary>
        bool Join();

        bool Create(int maxPlayers, bool startClosed);

        void Leave();

        bool IsMember(NetworkPlayerID playerID);

        bool Kick(NetworkPlayerID playerID);

        /// <summary>
        /// The connection-manager implementation skips the local player when sending to all
        /// members.
        /// </summary>
        void Send(Message msg);

        void Send(NetworkPlayerID playerID, Message msg);
    }
}
