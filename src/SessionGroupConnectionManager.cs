using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Carbon.Core;


namespace Carbon.Network
{
    /// <summary>
    /// Group connection manager for session style match making.
    /// </summary>
    public class SessionGroupConnectionManager : IGroupConnectionManager
    {
        #region Events

        /// <summary>
        /// Triggered when a message recieved from a another player in the group.
        /// </summary>
        public event GroupPlayerJoinHandler GroupPlayerJoined;
        /// <summary>
        /// Triggered when a player leaves a group.
        /// </summary>
        public event GroupPlayerLeftHandler GroupPlayerLeft;
        /// <summary>
        /// Triggered when a message recieved from a another player in the group.
        /// </summary>
        public event GroupMessageRecieveHandler GroupMessageReceive;
        /// <summary>
        /// Triggered when this player disconnects from a group.
        /// </summary>
        public event GroupDisconnectionHandler GroupDisconnection;
        /// <summary>
        /// Notification when the group makes changes to the PeerDescriptor.
        /// </summary>
        public event GroupPeerDescriptorChangeHandler GroupPeerDescriptorChanged;

        /// <summary>
        /// Triggered when a QoS Probe gets sent to a remote peer.
        /// </summary>
        public event SessionConnectionQoSProbeHandler OnQoSProbeStarted;
        /// <summary>
        /// Triggered when a QoS Probe has finished being sent to a remote peer.
        /// </summary>
        public event SessionConnectionQoSFinishHandler OnQoSProbeFinished;

        #endregion Events

        #region Properties

        /// <summary>
        /// Gets or sets the connection manager encapsulated by this group connection manager.
        /// </summary>
        /// <value>The connection manager.</value>
        protected ISessionConnectionManager mConnectionManager;

        /// <summary>
        /// Holds the peer descriptor for each expected player; it is created in Initialize and set
        /// to null in Shutdown, so AddExpectedPlayer and RemoveExpectedPlayer throw outside that
        /// window.
        /// </summary>
        private Dictionary<NetworkPlayerID, IPeerDescriptor> mPeerDescriptorLookup;

        protected TimeoutStatus TimeoutStatus
        {
            get => mTimeoutStatus;
            set
            {
                // Only a change to a status that has timed out raises GroupDisconnection, so the
                // fresh status assigned in Initialize is silent.
                if (mTimeoutStatus != value)
                {
                    mTimeoutStatus = value;
                    var handler = GroupDisconnection;
                    if (handler != null && value.IsTimeoutDisconnect)
                    {
                        // An empty NetworkPlayerID means the local client is disconnecting as a
                        // whole, not that one peer left.
                        handler(mGroup, new NetworkPlayerID());
                    }
                }
            }
        }
        private TimeoutStatus mTimeoutStatus;

        public bool IsMatchMakingConnected
        {
            // Both flags read false before Initialize rather than throwing, since the manager may
            // still be null.
            get => mConnectionManager != null && mConnectionManager.IsMatchMakingConnected;
        }

        public bool IsNetworkingEnabled
        {
            get => mConnectionManager != null && mConnectionManager.IsNetworkingEnabled;
        }

        public PlayerGroupBase Group
        {
            get => mGroup;
            set => mGroup = value;
        }
        private PlayerGroupBase mGroup;

        /// <summary>
        /// Gets the worst case latency in MS as reported by the estimator.
        /// </summary>
        public long WorstCaseLatencyMS
        {
            get { return mConnectionManager.WorstCaseLatencyMS; }
        }

        /// <summary>
        /// Gets a debug set of our peer mappings
        /// </summary>
        public Dictionary<NetworkPlayerID, IPeerDescriptor> PeerMappings
        {
            get { return mPeerDescriptorLookup; }
        }
        #endregion Properites

        #region Methods

        /// <summary>
        /// Adds an expected peer to the group.
        /// </summary>
        /// <param name="playerID">The peer's NetworkPlayerID.</param>
        /// <param name="peer">The PeerDescriptor.</param>
        public void AddExpectedPlayer(NetworkPlayerID playerID, IPeerDescriptor peer)
        {
            // The descriptor is checked before the group is touched, so a rejected call leaves
            // neither the group nor the lookup changed.
            if (peer == null)
            {
                throw new NullReferenceException($"Cannot add expected player {playerID} with null peer descriptor.");
            }
            mGroup.AddExpectedPlayer(playerID);
            // The indexer overwrites, so adding the same player twice replaces the old descriptor
            // instead of throwing.
            mPeerDescriptorLookup[playerID] = peer;
        }

        /// <summary>
        /// Remove an expected peer from the group.
        /// </summary>
        /// <param name="playerID">The NetworkPlayerID for the peer.</param>
        public void RemoveExpectedPlayer(NetworkPlayerID playerID)
        {
            mGroup.RemoveExpectedPlayer(playerID);
            // Removing a player that was never added is a no-op for the lookup.
            mPeerDescriptorLookup.Remove(playerID);
        }

        #endregion Methods

        #region ---------------- IGroupConnectionManager Reordered Methods ----------------

        /// <summary>
        /// Initialize the group connection manager.
        /// </summary>
        public virtual void Initialize(
            IClock clock,
            NetworkMessageFactory messageFactory,
            TransportLayerBase transportLayer)
        {
            // The lookup must exist before handlers are wired, because connection events can call
            // RemoveExpectedPlayer.
            mPeerDescriptorLookup = new Dictionary<NetworkPlayerID, IPeerDescriptor>();

            // Create a deferred connection manager that will be assembling the
            // reliable connection to the matchmaking server.
            mConnectionManager = ConnectionUtils.CreateSessionConnectionManager();
            mConnectionManager.Initialize(clock, messageFactory, transportLayer);

            // Timeout window is 15000 ms, measured from the clock time at initialisation.
            TimeoutStatus = new TimeoutStatus(15000, clock.Time);

            // We can now regeister for new connections.
            mConnectionManager.OnNewUDPConnectionOpened += OnUDPConnectionOpened;
            mConnectionManager.OnUDPConnectionClosed += OnUDPConnectionClosed;
            mConnectionManager.OnUDPConnectionFailed += UDPConnectionFailedHandler;
            mConnectionManager.OnPeerDescriptorChanged += OnPeerDescriptorChanged;
            mConnectionManager.OnMessageReceived += OnUDPShimConnectionMessageReceive;

            mConnectionManager.OnQoSProbeFinishedEvent += HandleQoSProbeFinished;
            mConnectionManager.OnQoSProbeStartedEvent += HandleQoSProbeStarted;
            mConnectionManager.OnClosedEvent += OnNetworkConnectionDisconnect;
        }

        /// <summary>
        /// Initialize the group connection manager.
        /// </summary>
        public void Initialize()
        {
            Initialize(
                new ThreadClock(Environment.TickCount),
                Message.MessageFactory,
                InternalLayer.DefaultTransportLayer);
        }

        public void Update()
        {
            // The link counts as alive only once the local latency estimate differs from the
            // default maximum; while it stays at that default the timeout keeps counting, and
            // expiry shuts the manager down.
            if (TimeoutStatus.UpdateTimeoutStatus(mConnectionManager.LocalPeerDescriptor.EstimatedLatencyMs != StatisticsBase.kDefaultMaxLatency))
            {
                Shutdown();
            }
        }

        /// <summary>
        /// Shutdown this instance.
        /// </summary>
        public virtual void Shutdown()
        {
            // Shutdown the connection manager.
            mConnectionManager.OnNewUDPConnectionOpened -= OnUDPConnectionOpened;
            mConnectionManager.OnUDPConnectionClosed -= OnUDPConnectionClosed;
            mConnectionManager.OnUDPConnectionFailed -= UDPConnectionFailedHandler;
            mConnectionManager.OnPeerDescriptorChanged -= OnPeerDescriptorChanged;
            mConnectionManager.OnMessageReceived -= OnUDPShimConnectionMessageReceive;

            mConnectionManager.OnQoSProbeFinishedEvent -= HandleQoSProbeFinished;
            mConnectionManager.OnQoSProbeStartedEvent -= HandleQoSProbeStarted;

            mConnectionManager.OnClosedEvent -= OnNetworkConnectionDisconnect;

            // Handlers are detached before the inner shutdown so that events raised while it
            // closes do not reach this half-torn-down object.
            mConnectionManager.Shutdown();

            mPeerDescriptorLookup.Clear();
            // After this Update, SendMessage and the expected-player methods are no longer usable
            // until Initialize runs again.
            mPeerDescriptorLookup = null;
        }

        /// <summary>
        /// Marks the local client as having completed connection setup whereby
        /// the connection should trigger subsequent notifications and can
        /// send messages to other group members.
        ///
        /// This is primarily useful for host migration scenarios.
        /// </summary>
        /// <returns><c>true</c>, if descriptor was evaluated, <c>false</c> otherwise.</returns>
        public bool EvaluatePeerDescriptor()
        {
            // Session groups need no descriptor evaluation step, so this always reports success.
            return true;
        }

        /// <summary>
        /// Open virtual connection with another peer.
        /// </summary>
        /// <param name="playerID">Net peer to open virtual connection with.</param>
        /// <returns></returns>
        /// <remarks>Must be in state started to execute.</remarks>
        public bool OpenConnection(NetworkPlayerID playerID)
        {
            // On UWP no connection is opened and no QoS probe runs; a join is raised only for an
            // ID already in the member list, and true is returned either way.
            if (InternalLayer.Platform == PlatformRuntimeID.UWP)
            {
                foreach (var player in mGroup.MemberPlayerIDs)
                {
                    // UWP connections recieved as the Client will trigger Opened events.
                    if (playerID.Equals(player))
                    {
                        OnUDPConnectionOpened(playerID);
                    }
                }
                return true;
            }

            var result = mConnectionManager.OpenConnection(playerID);

            // The QoS probe runs even when opening reported failure.
            PerformQoS(playerID);

            return result;
        }

        /// <summary>
        /// Close virtual connection with another peer.
        /// </summary>
        /// <param name="playerID">Net peer to close virtual connection with.</param>
        /// <remarks>Must be in state started to execute.</remarks>
        public void RequestCloseConnection(NetworkPlayerID playerID)
        {
            // Mark the connection as not expected
            RemoveExpectedPlayer(playerID);


            // After a timeout, no goodbye is sent and the close is not requested; only the
            // expected-player entry is dropped.
            if (!TimeoutStatus.IsTimeoutDisconnect)
            {
                var disconnectedPlayerMessage = new PlayerDisconnectedMessage
                {
                    DisconnectedPeer = playerID
                };

                // Send the close request unless the connection has timed out.
                InternalSendMessage(disconnectedPlayerMessage, playerID);

                // Request to close our side of the connection.
                mConnectionManager.RequestCloseConnection(playerID);
            }
        }

        /// <summary>
        /// Gets the connection data for player identifier.
        /// </summary>
        /// <returns>The connection data for player identifier.</returns>
        /// <param name="playerID">Player identifier.</param>
        public ConnectionData GetConnectionDataForPlayerID(NetworkPlayerID playerID)
        {
            return mConnectionManager.GetConnectionDataForPlayerID(playerID);
        }

        /// <summary>
        /// Determines whether connection is open with the specified playerID.
        /// </summary>
        /// <returns><c>true</c> if connection is open with the specified playerID; otherwise, <c>false</c>.</returns>
        /// <param name="playerID">Player identifier.</param>
        /// <param name="canBeOpening">If set to <c>true</c> can be opening.</param>
        public bool IsPlayerConnectionOpen(NetworkPlayerID playerID, bool canBeOpening = false)
        {
            return mConnectionManager.IsPlayerConnectionOpen(playerID, canBeOpening);
        }

        /// <summary>
        /// Sends a secure message to player.
        ///
        /// To be used with crucial messages such as a game state
        /// that all players must receive.
        /// </summary>
        /// <returns><c>true</c>, if security message was sent, <c>false</c> otherwise.</returns>
        /// <param name="playerID">Player identifier.</param>
        /// <param name="message">Message.</param>
        public bool SendMessage(NetworkPlayerID playerID, Message message)
        {
            // Every outgoing payload is wrapped with the group ID so the receiver can route it;
            // InternalSendMessage sends raw messages that skip this wrapping.
            Message groupMessage = new GroupMessage(mGroup.PlayerGroupID, message);
            return InternalSendMessage(groupMessage, playerID);
        }

        public void SendMessageToPlayers(IEnumerable<NetworkPlayerID> receipientPlayerIDs, Message message)
        {
            // Each recipient is sent separately, so one failure does not stop the rest and
            // individual results are dropped.
            foreach (var player in receipientPlayerIDs)
            {
                SendMessage(player, message);
            }
        }

        public void SetGroupClosed(bool isClosed)
        {
            mConnectionManager.SetGroupClosed(isClosed);
        }

        public void PerformQoS(NetworkPlayerID player)
        {
            mConnectionManager.PerformQoS(player);
        }

        #endregion ---------------- IGroupConnectionManager Reordered Methods ----------------

        #region ---------------- IGroupConnectionManager Properties ----------------



        public IPeerDescriptor LocalPeerDescriptor
        {
            get { return mConnectionManager.LocalPeerDescriptor; }
        }

        #endregion ---------------- IGroupConnectionManager Properties ----------------

        #region ---------------- IGroupConnectionManager Methods ----------------

        /// <summary>
        /// Internals the send message.
        /// </summary>
        /// <returns><c>true</c>, if send message was internaled, <c>false</c> otherwise.</returns>
        /// <param name="message">Message.</param>
        /// <param name="playerID">Player identifier.</param>
        private bool InternalSendMessage(Message message, NetworkPlayerID playerID)
        {
            return mConnectionManager.SendMessage(playerID, message);
        }

        #endregion ---------------- IGroupConnectionManager Methods ----------------

        #region ---------------- Connection Delegates -----------------

        /// <summary>
        /// Handles a message recieved from another Session peer.
        /// </summary>
        /// <param name="playerID">Player identifier.</param>
        /// <param name="message">Message.</param>
        private void OnUDPShimConnectionMessageReceive(NetworkPlayerID playerID, Message message)
        {
            // Only group-wrapped messages are passed on, and the handler gets the inner message,
            // not the envelope.
            if (message.UniqueType == MessageType.GroupMessage)
            {
                var groupMessage = (GroupMessage)message;

                var handler = GroupMessageReceive;
                if (handler != null)
                {
                    handler(Group, playerID, groupMessage.Message);
                }
            }
        }

        #endregion ---------------- Connection Delegates -----------------

        #region ---------------- Events Handlers ----------------

        /// <summary>
        /// Called by mConnectionManager when a new peer's descriptor is found
        /// </summary>
        /// <param name="peerDescriptor"></param>
        private void OnPeerDescriptorChanged(IPeerDescriptor peerDescriptor)
        {
            var handler = GroupPeerDescriptorChanged;
            if (handler != null)
            {
                handler(Group, peerDescriptor);
            }
        }

        private void HandleQoSProbeStarted(NetworkPlayerID playerID)
        {
            var handler = OnQoSProbeStarted;
            if (handler != null)
            {
                handler(playerID);
            }
        }

        private void HandleQoSProbeFinished(NetworkPlayerID playerID, double rtt, double lossProb)
        {
            var handler = OnQoSProbeFinished;
            if (handler != null)
            {
                handler(playerID, rtt, lossProb);
            }
        }

        private void OnNetworkConnectionDisconnect(ConnectionDisconnectEvent e)
        {
        }


        /// <summary>
        /// Ons the g ns e new player connection.
        /// </summary>
        /// <param name="playerID">New player ID.</param>
        private void OnUDPConnectionOpened(NetworkPlayerID playerID)
        {
            var handler = GroupPlayerJoined;
            if (handler != null)
            {
                handler(Group, playerID);
            }
        }


        /// <summary>
        /// Ons the g ns e new player connection.
        /// </summary>
        /// <param name="playerID">New player ID.</param>
        private void OnUDPConnectionClosed(NetworkPlayerID playerID)
        {
            var handler = GroupPlayerLeft;
            if (handler != null)
            {
                handler(Group, playerID);
            }
        }

        private void UDPConnectionFailedHandler(NetworkPlayerID playerID)
        {
            // The failed player is dropped from the expected list and the descriptor lookup
            // whether or not someone is subscribed.
            RemoveExpectedPlayer(playerID);
            var handler = GroupPlayerLeft;
            if (handler != null)
            {
                handler(Group, playerID);
            }
        }

        #endregion Events Handlers

    }

}
