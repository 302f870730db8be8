/*
 * Drives a lobby built on PlayerGroupBase through create, join, refusal, chat, kick, leave and
 * host migration, with every player inside this process. Each Peer pairs its own
 * NullNetworkPlayerIDManager with a MemoryConnectionManager, and all the managers share one
 * dictionary of managers. Opening a connection or sending a message only queues work in the
 * receiver's inbox, and that work runs when the receiver ticks. Because
 * NetworkPlayerIDManager.Instance is shared by the whole process, every call made for a peer goes
 * through Peer.Act, which points Instance at that peer first. Further tests run the same lobby on
 * the null proxies with no other peers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Carbon.Core;
using Carbon.Network;
using Xunit;

namespace Carbon.Network.Tests
{
    /// <summary>
    /// NetworkPlayerIDManager.Instance is process-wide, and these tests switch it between peers, so
    /// they run alone.
    /// </summary>
    [CollectionDefinition("NetworkPlayerIDManager", DisableParallelization = true)]
    public class NetworkPlayerIDManagerCollection
    {
    }

    /// <summary>
    /// Joins the collection defined above, so these tests don't run in parallel with other tests.
    /// </summary>
    [Collection("NetworkPlayerIDManager")]
    public class PlayerGroupTests
    {
        /// <summary>
        /// Every peer's proxy is initialized with this group ID, and the host's created group is
        /// expected to report it.
        /// </summary>
        private const ulong kGroupID = 77;

        /// <summary>
        /// The game's lobby: any proxy, chat sent as LobbyChatMessage and raised as PlayerChat.
        /// </summary>
        private sealed class GameLobby<TProxy> : PlayerGroupBase<TProxy> where TProxy : IPlayerGroupProxy
        {
            public GameLobby(TProxy proxy) : base(proxy)
            {
            }

            public override string GroupType => "Lobby";

            /// <summary>
            /// Outgoing chat becomes a LobbyChatMessage carrying the destination group ID, the same
            /// type that OnLobbyMessageReceive turns back into a chat event.
            /// </summary>
            protected override IChatMessage CreateChatMessage(PlayerChatType chatType, string chatText, ulong destinationGroupID)
                => new LobbyChatMessage(destinationGroupID, chatType, chatText);

            /// <summary>
            /// Only LobbyChatMessage is handled, so other messages reaching this hook raise
            /// nothing. The chat event is posted with the FullySetup event type.
            /// </summary>
            protected override void OnLobbyMessageReceive(NetworkPlayerID playerID, Message message)
            {
                if (message is LobbyChatMessage chat)
                {
                    PostNetworkEvent(new PlayerChatEvent(playerID, chat.DestinationGroupID, chat.ChatType, chat.ChatText), NetworkEventType.FullySetup);
                }
            }
        }

        /// <summary>
        /// The caller's connection manager: connections and messages between peers in this
        /// process, delivered when the receiver updates.
        /// </summary>
        private sealed class MemoryConnectionManager : IConnectionManager
        {
            /// <summary>
            /// Shared by every manager on one network and keyed by player ID, so a manager can
            /// reach the peer it links or sends to. A player ID missing from it makes those lookups
            /// throw.
            /// </summary>
            private readonly Dictionary<NetworkPlayerID, MemoryConnectionManager> mNetwork;
            private readonly NetworkPlayerID mLocalID;
            /// <summary>
            /// The players this side counts as connected. Links are added or removed on both sides
            /// at once, while the matching events wait in the inboxes.
            /// </summary>
            private readonly HashSet<NetworkPlayerID> mLinks = new HashSet<NetworkPlayerID>();
            /// <summary>
            /// Deferred deliveries: each queued action raises an event on this manager and runs
            /// only in Update.
            /// </summary>
            private readonly Queue<Action> mInbox = new Queue<Action>();

            public MemoryConnectionManager(Dictionary<NetworkPlayerID, MemoryConnectionManager> network, NetworkPlayerID localID)
            {
                mNetwork = network;
                mLocalID = localID;
                // Registering a second manager under the same ID throws, since Dictionary.Add
                // refuses duplicate keys.
                mNetwork.Add(localID, this);
            }

            public event NetworkConnectionDisconnectHandler NetworkConnectionDisconnect;
            public event NetworkConnectionMessageReceiveHandler NetworkConnectionMessageReceive;
            public event NetworkConnectionCloseHandler NetworkConnectionClose;
            public event NetworkConnectionOpenHandler NetworkConnectionOpen;

            /// <summary>
            /// Members the tests don't use return fixed values or do nothing.
            /// </summary>
            public bool IsMatchMakingConnected => true;
            public int ConnectedPlayerCount => mLinks.Count;
            public NetworkMessageFactory MessageFactory => null;
            public long WorstCaseLatencyMS => 0;
            public IPeerDescriptor LocalPeerDescriptor => null;

            public bool EvaluatePeerDescriptor() => false;
            public void SetGroupClosed(bool isClosed) { }
            public void ResetTimeout(NetworkPlayerID playerID) { }
            public void Initialize(IClock clock, NetworkMessageFactory messageFactory, TransportLayerBase transportLayer) { }
            public void Shutdown() { }
            public void ShutdownConnectionListener() { }
            public void RestartConnectionListener() { }
            public ConnectionData GetConnectionDataForPlayerID(NetworkPlayerID playerID) => null;
            /// <summary>
            /// canBeOpening is ignored: a link counts as open as soon as OpenConnection has run,
            /// before its open event is delivered.
            /// </summary>
            public bool IsPlayerConnectionOpen(NetworkPlayerID playerID, bool canBeOpening = false) => mLinks.Contains(playerID);
            /// <summary>
            /// Both of these checks are true for an empty list.
            /// </summary>
            public bool IsConnectedToPlayers(List<NetworkPlayerID> connectedPlayers) => connectedPlayers.All(mLinks.Contains);
            public bool IsDisconnectedFromAllPlayers(List<NetworkPlayerID> players) => !players.Any(mLinks.Contains);

            /// <summary>
            /// The count is checked on every pass, so anything a handler queues into this same
            /// inbox while it drains also runs in this call.
            /// </summary>
            public void Update()
            {
                while (mInbox.Count > 0)
                {
                    mInbox.Dequeue()();
                }
            }

            /// <summary>
            /// Both sides are linked at once, so messages can be sent right away, but each side's
            /// open event waits for that side's own Update. Calling this again leaves the links as
            /// they are but queues another pair of open events.
            /// </summary>
            public bool OpenConnection(NetworkPlayerID playerID)
            {
                var remote = mNetwork[playerID];
                mLinks.Add(playerID);
                remote.mLinks.Add(mLocalID);
                mInbox.Enqueue(() => NetworkConnectionOpen?.Invoke(playerID));
                remote.mInbox.Enqueue(() => remote.NetworkConnectionOpen?.Invoke(mLocalID));
                return true;
            }

            public void RequestCloseConnection(NetworkPlayerID playerID)
            {
                // Closing a link that is unknown or already closed returns without queueing
                // events, so a repeated close raises nothing.
                if (!mLinks.Remove(playerID))
                {
                    return;
                }

                var remote = mNetwork[playerID];
                remote.mLinks.Remove(mLocalID);
                mInbox.Enqueue(() => NetworkConnectionClose?.Invoke(playerID));
                remote.mInbox.Enqueue(() => remote.NetworkConnectionClose?.Invoke(mLocalID));
            }

            public void RequestCloseAllConnections()
            {
                // The links are copied first because RequestCloseConnection removes from mLinks,
                // and a HashSet can't change while it is being enumerated.
                foreach (var playerID in mLinks.ToList())
                {
                    RequestCloseConnection(playerID);
                }
            }

            public bool SendMessage(NetworkPlayerID playerID, Message message)
            {
                // Returns false and queues nothing when there is no link. Otherwise the receiver
                // gets this same message object, tagged with the sender's ID, on its next Update.
                if (!mLinks.Contains(playerID))
                {
                    return false;
                }

                var remote = mNetwork[playerID];
                remote.mInbox.Enqueue(() => remote.NetworkConnectionMessageReceive?.Invoke(mLocalID, message));
                return true;
            }

            public void SendMessageToPlayers(IEnumerable<NetworkPlayerID> receipientPlayerIDs, Message message)
            {
                // Each recipient is tried on its own; one without a link is skipped, and no result
                // is reported.
                foreach (var playerID in receipientPlayerIDs)
                {
                    SendMessage(playerID, message);
                }
            }
        }

        /// <summary>
        /// One player: its identity, connection manager, proxy and lobby, and what its lobby raised.
        /// </summary>
        private sealed class Peer
        {
            /// <summary>
            /// The identity set as NetworkPlayerIDManager.Instance whenever this peer acts.
            /// </summary>
            public readonly NullNetworkPlayerIDManager Ids;
            public readonly MemoryConnectionManager Connections;
            public readonly ConnectionManagerGroupProxy Proxy = new ConnectionManagerGroupProxy();
            public readonly GameLobby<ConnectionManagerGroupProxy> Lobby;
            /// <summary>
            /// Strings recorded from the lobby's events, in the order the events were raised.
            /// </summary>
            public readonly List<string> Seen = new List<string>();

            public Peer(Dictionary<NetworkPlayerID, MemoryConnectionManager> network, ulong id, ulong hostID)
            {
                // Ids must exist before Connections, because ID reads Ids to register this manager
                // in the network.
                Ids = new NullNetworkPlayerIDManager(new NetworkPlayerID(id));
                Connections = new MemoryConnectionManager(network, ID);
                // Runs through Act so that Instance is this peer's identity during initialization;
                // every peer names player 1 as host.
                Act(() => Proxy.Initialize(kGroupID, new NetworkPlayerID(hostID), 4, Connections));
                Lobby = new GameLobby<ConnectionManagerGroupProxy>(Proxy);
                Lobby.HostPlayerID = new NetworkPlayerID(hostID);
                Record(Lobby, Seen);
            }

            public NetworkPlayerID ID => Ids.LocalPlayerID;

            /// <summary>
            /// Instance stays pointed at this peer after the action, until another peer acts or a
            /// test replaces it.
            /// </summary>
            public void Act(Action action)
            {
                NetworkPlayerIDManager.Instance = Ids;
                action();
            }

            /// <summary>
            /// Queued connection events and messages are delivered first and the lobby updates
            /// after them, all under this peer's identity.
            /// </summary>
            public void Tick() => Act(() => { Connections.Update(); Lobby.Update(); });

            /// <summary>
            /// Player IDs are sorted ascending so that rosters from different peers can be compared
            /// whatever order the lobby keeps them in.
            /// </summary>
            public ulong[] Roster => Lobby.PlayerIDs.Select(p => p.ID).OrderBy(p => p).ToArray();
        }

        /// <summary>
        /// Turns each event into a short string; the tests expect a join by player 2, for example,
        /// to appear as join 2.
        /// </summary>
        private static void Record(IPlayerGroup group, List<string> seen)
        {
            group.GroupCreate += status => seen.Add($"create {status}");
            group.GroupEnter += status => seen.Add($"enter {status}");
            group.GroupHostMigrate += (previous, next) => seen.Add($"host {previous}>{next}");
            group.PlayerJoin += playerID => seen.Add($"join {playerID}");
            group.PlayerLeave += (playerID, reason) => seen.Add($"leave {playerID}");
            group.PlayerChat += (playerID, chatType, text) => seen.Add($"chat {playerID} {chatType} {text}");
        }

        /// <summary>
        /// Runs a fixed ten rounds with no stop condition. A peer's sends wait for the receiver's
        /// next tick, so ten rounds bound how long a chain of replies can run.
        /// </summary>
        private static void Pump(params Peer[] peers)
        {
            for (int round = 0; round < 10; ++round)
            {
                foreach (var peer in peers)
                {
                    peer.Tick();
                }
            }
        }

        /// <summary>
        /// Builds peers 1 (the host) to count, each connected to every other one.
        /// </summary>
        private static Peer[] Connect(int count)
        {
            var network = new Dictionary<NetworkPlayerID, MemoryConnectionManager>();
            // IDs run from 1 to count and every peer names 1 as host, so all[0] is the host.
            var peers = Enumerable.Range(1, count).Select(id => new Peer(network, (ulong)id, 1)).ToArray();
            foreach (var a in peers)
            {
                // Each pair is opened once, from the lower ID, which links both sides; four peers
                // give six links. Every open event stays pending until the peers tick.
                foreach (var b in peers.Where(b => b.ID.ID > a.ID.ID))
                {
                    a.Connections.OpenConnection(b.ID);
                }
            }

            return peers;
        }

        private static void Join(Peer[] all, Peer peer)
        {
            // JoinGroup must accept the request locally; whether the host admits the player only
            // shows after the pump.
            peer.Act(() => Assert.True(peer.Lobby.JoinGroup(kGroupID)));
            Pump(all);
        }

        [Fact]
        public void LobbyOverConnectionsAndOffline()
        {
            var all = Connect(4);
            // The IDs are host 1, one 2, two 3 and three 4, which is why one's join is recorded as
            // join 2.
            Peer host = all[0], one = all[1], two = all[2], three = all[3];

            host.Act(() => Assert.True(host.Lobby.CreateGroup(4)));
            Pump(all);
            Assert.Contains("create Successful", host.Seen);
            host.Act(() => Assert.True(host.Lobby.IsHost && host.Lobby.IsActive));
            Assert.Equal(kGroupID, host.Lobby.GroupID);
            Assert.Equal(new ulong[] { 1 }, host.Roster);

            Join(all, one);
            Assert.Contains("enter Successful", one.Seen);
            Assert.Contains("join 2", host.Seen);
            Assert.Contains("join 1", one.Seen);
            Assert.Equal(new ulong[] { 1, 2 }, one.Roster);
            Assert.Equal(host.Roster, one.Roster);

            Join(all, two);
            Assert.Equal(new ulong[] { 1, 2, 3 }, host.Roster);
            Assert.Equal(host.Roster, one.Roster);
            Assert.Equal(host.Roster, two.Roster);

            // With the host's proxy closed, three's join must be refused, the roster left
            // unchanged and the host's link to three dropped.
            host.Proxy.IsClosed = true;
            Join(all, three);
            Assert.False(three.Lobby.IsActive);
            Assert.Equal(new ulong[] { 1, 2, 3 }, host.Roster);
            Assert.False(host.Connections.IsPlayerConnectionOpen(three.ID));

            // Chat from player 2 reaches the host and player 3 as LobbyGlobal.
            one.Act(() => one.Lobby.SendChatToAllPlayers(PlayerChatType.LobbyGlobal, "gl hf"));
            Pump(all);
            Assert.Contains("chat 2 LobbyGlobal gl hf", host.Seen);
            Assert.Contains("chat 2 LobbyGlobal gl hf", two.Seen);

            // Kicking two (player 3) is seen as player 3 leaving on every peer, including two
            // itself.
            host.Act(() => Assert.True(host.Proxy.Kick(two.ID)));
            Pump(all);
            Assert.Contains("leave 3", host.Seen);
            Assert.Contains("leave 3", one.Seen);
            Assert.Contains("leave 3", two.Seen);
            Assert.Equal(new ulong[] { 1, 2 }, host.Roster);
            Assert.Equal(new ulong[] { 1, 2 }, one.Roster);

            // A regular member leaving shrinks the roster without any host-migration event.
            one.Act(() => one.Lobby.LeaveGroup(PlayerGroupLeaveReason.Normal));
            Pump(all);
            Assert.Contains("leave 2", host.Seen);
            Assert.Equal(new ulong[] { 1 }, host.Roster);
            Assert.DoesNotContain(host.Seen, s => s.StartsWith("host "));

            // The same lobby class offline: the local player alone.
            NetworkPlayerIDManager.Instance = new NullNetworkPlayerIDManager();
            var offline = new GameLobby<NullPlayerGroupProxy>(new NullPlayerGroupProxy());
            var offlineSeen = new List<string>();
            Record(offline, offlineSeen);
            Assert.True(offline.CreateGroup(4));
            offline.Update();
            // Chat with no other players raises no chat event, so only the create event is
            // recorded.
            offline.SendChatToAllPlayers(PlayerChatType.LobbyGlobal, "alone");
            offline.Update();
            Assert.Equal(new[] { "create Successful" }, offlineSeen);
            Assert.True(offline.IsActive && offline.IsHost);
            Assert.Equal(new[] { offline.LocalPlayerID }, offline.PlayerIDs);
            Assert.NotEqual(NetworkPlayerID.kInvalidID, offline.LocalPlayerID);

            // NullTransportLayer keeps the identity given for a player and reports a four-byte
            // send as successful.
            var transport = new NullTransportLayer();
            var descriptor = CarbonPeerDescriptor.CreateEmptyDescriptor();
            transport.AddPlayerPeerIdentity(offline.LocalPlayerID, descriptor);
            Assert.Same(descriptor, transport.GetPeerIdentity(offline.LocalPlayerID));
            Assert.True(transport.SendNetworkData(new byte[4], 4, offline.LocalPlayerID));
        }

        [Fact]
        public void JoinIsRefusedWhenFull()
        {
            var all = Connect(3);
            Peer host = all[0], one = all[1], two = all[2];

            // Capacity two: the host and one fill the group, so two (player 3) is refused and the
            // host drops its link to it.
            host.Act(() => host.Lobby.CreateGroup(2));
            Pump(all);
            Join(all, one);
            Join(all, two);

            Assert.True(one.Lobby.IsActive);
            Assert.False(two.Lobby.IsActive);
            Assert.Equal(new ulong[] { 1, 2 }, host.Roster);
            Assert.DoesNotContain("join 3", host.Seen);
            Assert.False(host.Connections.IsPlayerConnectionOpen(two.ID));
        }

        [Fact]
        public void JoinsAreTakenOnlyForTheSenderOrFromTheHost()
        {
            var all = Connect(3);
            Peer host = all[0], one = all[1], two = all[2];

            host.Act(() => host.Lobby.CreateGroup(4));
            Pump(all);
            Join(all, one);

            two.Act(() =>
            {
                // Neither message is taken. The host gets a join for player 9, who didn't send it,
                // and one gets two's own join although one isn't the host. two never called
                // JoinGroup.
                two.Connections.SendMessage(host.ID, new PlayerGroupPresenceMessage(new NetworkPlayerID(9), PlayerGroupPresenceMessage.PresenceStatus.Join, kGroupID));
                two.Connections.SendMessage(one.ID, new PlayerGroupPresenceMessage(two.ID, PlayerGroupPresenceMessage.PresenceStatus.Join, kGroupID));
            });
            Pump(all);

            Assert.Equal(new ulong[] { 1, 2 }, host.Roster);
            Assert.Equal(new ulong[] { 1, 2 }, one.Roster);
        }

        [Fact]
        public void EventsAreHeldUntilTheGroupIsSetUp()
        {
            // An offline identity and a NullSessionProxy, whose OpenConnection calls drive the
            // lobby directly.
            NetworkPlayerIDManager.Instance = new NullNetworkPlayerIDManager();
            var proxy = new NullSessionProxy();
            var lobby = new GameLobby<NullSessionProxy>(proxy);
            var seen = new List<string>();
            Record(lobby, seen);

            Assert.True(lobby.JoinGroup(1234));
            // Another player's connection opening before the local one raises nothing yet.
            proxy.OpenConnection(new NetworkPlayerID(9));
            lobby.Update();
            lobby.Update();
            Assert.Empty(seen);

            // Once the local player's own connection opens, the held events come out in order,
            // entering first and then player 9 joining, for a count of two.
            proxy.OpenConnection(lobby.LocalPlayerID);
            lobby.Update();
            lobby.Update();
            Assert.Equal(new[] { "enter Successful", "join 9" }, seen);
            Assert.Equal(2, lobby.PlayerCount);
        }

        [Fact]
        public void EventsForAnotherGroupAreIgnored()
        {
            var all = Connect(2);
            Peer host = all[0], one = all[1];

            host.Act(() => host.Lobby.CreateGroup(4));
            Pump(all);
            Join(all, one);

            host.Act(() =>
            {
                // Chat addressed to another group is dropped, chat to kAllGroupsID is taken, and
                // chat sent through the lobby for this group is taken. The filter below keeps only
                // the chat lines, in arrival order.
                host.Connections.SendMessage(one.ID, new LobbyChatMessage(kGroupID + 1, PlayerChatType.LobbyGlobal, "other lobby"));
                host.Connections.SendMessage(one.ID, new LobbyChatMessage(PlayerGroupBase.kAllGroupsID, PlayerChatType.LobbySystemAnnouncement, "every lobby"));
                host.Lobby.SendChatToPlayer(one.ID, PlayerChatType.LobbyGlobal, "this lobby");
            });
            Pump(all);

            Assert.Equal(new[] { "chat 1 LobbySystemAnnouncement every lobby", "chat 1 LobbyGlobal this lobby" },
                one.Seen.Where(s => s.StartsWith("chat ")));
        }

        [Fact]
        public void HostLeavingMigratesTheHost()
        {
            var all = Connect(3);
            Peer host = all[0], one = all[1], two = all[2];

            host.Act(() => host.Lobby.CreateGroup(4));
            Pump(all);
            Join(all, one);
            Join(all, two);

            // When the host (player 1) leaves, both remaining peers see the host move to player 2,
            // and only one reports being host.
            host.Act(() => host.Lobby.LeaveGroup(PlayerGroupLeaveReason.Normal));
            Pump(all);

            Assert.Contains("host 1>2", one.Seen);
            Assert.Contains("host 1>2", two.Seen);
            one.Act(() => Assert.True(one.Lobby.IsHost));
            two.Act(() => Assert.False(two.Lobby.IsHost));
            Assert.Equal(new ulong[] { 2, 3 }, two.Roster);
        }
    }
}
