using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Carbon.Core;


namespace Carbon.Network
{
    /// <summary>
    /// Handles all message traffic accross a single player group.
    /// </summary>
    public class GroupConnectionManager : IGroupConnectionManager
    {
        #region Events

        /// <summary>
        /// Triggered when a message recieved from a another player in the group.
        /// </summary>
        public event GroupMessageRecieveHandler GroupMessageReceive
        {
            add
            {
                mOnGroupMessageReceive += value;
            }

            remove
            {
                mOnGroupMessageReceive -= value;
            }
        }

        /// <summary>
        /// Triggered when a player leaves a group.
        /// </summary>
        public event GroupPlayerLeftHandler GroupPlayerLeft
        {
            add
            {
                mOnGroupPlayerLeft += value;
            }

            remove
            {
                mOnGroupPlayerLeft -= value;
            }
        }

        /// <summary>
        /// Triggered when a player joins a group.
        /// </summary>
        public event GroupPlayerJoinHandler GroupPlayerJoined
        {
            add
            {
                mOnGroupPlayerJoin += value;
            }

            remove
            {
                mOnGroupPlayerJoin -= value;
            }
        }

        /// <summary>
        /// Triggered when this player disconnects from a group.
        /// </summary>
        public event GroupDisconnectionHandler GroupDisconnection
        {
            add
            {
                mOnGroupDisconnection += value;
            }

            remove
            {
                mOnGroupDisconnection -= value;
            }
        }

        /// <summary>
        /// Triggered when the peer describer changes for this client.
        /// </summary>
        public event GroupPeerDescriptorChangeHandler GroupPeerDescriptorChanged
        {
            add
            {
                mOnGroupPeerDescriptorChange += value;
            }
            remove
            {
                mOnGroupPeerDescriptorChange -= value;
            }
        }

        private GroupMessageRecieveHandler mOnGroupMessageReceive;
        private GroupPlayerLeftHandler mOnGroupPlayerLeft;
        private GroupPlayerJoinHandler mOnGroupPlayerJoin;
        private GroupDisconnectionHandler mOnGroupDisconnection;
        private GroupPeerDescriptorChangeHandler mOnGroupPeerDescriptorChange;

        #endregion Events

        /// <summary>
        /// Wraps the connection manager that the caller hands in and listens to its connections.
        /// </summary>
        public GroupConnectionManager(IConnectionManager connectionManager)
        {
            mConnectionManager = connectionManager;
            mConnectionManager.NetworkConnectionOpen += OnNetworkConnectionOpen;
            mConnectionManager.NetworkConnectionClose += OnNetworkConnectionClose;
            mConnectionManager.NetworkConnectionDisconnect += OnNetworkConnectionDisconnect;
            mConnectionManager.NetworkConnectionMessageReceive += OnNetworkConnectionMessageReceive;
        }

        #region Properties

        /// <summary>
        /// Gets or sets the connection manager encapsulated by this group connection manager.
        /// </summary>
        /// <value>The connection manager.</value>
        protected IConnectionManager mConnectionManager;

        /// <summary>
        /// The group that owns this manager; the group assigns itself when it initializes.
        /// </summary>
        public PlayerGroupBase Group
        {
            get =>
                 mGroup;
            set =>
                 mGroup = value;
        }
        protected PlayerGroupBase mGroup;

        /// <summary>
        /// Gets the worst case latency in MS as reported by the estimator.
        /// </summary>
        public long WorstCaseLatencyMS
        {
            get { return mConnectionManager.WorstCaseLatencyMS; }
        }
        #endregion Properites

        #region Methods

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
            // The result comes straight from the wrapped connection manager; this class adds no
            // state of its own to the evaluation.
            return mConnectionManager.EvaluatePeerDescriptor();
        }

        /// <summary>
        /// Ons the group connection open.
        /// </summary>
        /// <param name="player">Player.</param>
        private void OnNetworkConnectionOpen(NetworkPlayerID player)
        {
            // Copying the delegate to a local first means a handler removed on another thread
            // between the null check and the call cannot cause a null invocation.
            var playerHandler = mOnGroupPlayerJoin;

            if (playerHandler != null)
            {
                playerHandler(player);
            }
        }

        private void HandlePlayerLeft(NetworkPlayerID player)
        {
            var playerHandler = mOnGroupPlayerLeft;

            if (playerHandler != null)
            {
                playerHandler(player);
            }
        }

        /// <summary>
        /// Ons the group connection close.
        /// </summary>
        /// <param name="player">Player.</param>
        private void OnNetworkConnectionClose(NetworkPlayerID player)
        {
            HandlePlayerLeft(player);
        }

        /// <summary>
        /// Ons the group connection disconnect.
        /// </summary>
        /// <param name="player">Player.</param>
        private void OnNetworkConnectionDisconnect(NetworkPlayerID player)
        {
            // The group's disconnection notice is raised for every disconnect the connection
            // manager reports.
            var disconnectHandler = mOnGroupDisconnection;

            if (disconnectHandler != null)
            {
                disconnectHandler();
            }
        }

        /// <summary>
        /// Ons the group connection message receive.
        /// </summary>
        /// <param name="player">Player.</param>
        /// <param name="message">Message.</param>
        private void OnNetworkConnectionMessageReceive(NetworkPlayerID player, Message message)
        {
            // The message is handed on unchanged, with no unwrapping of a group envelope, unlike
            // the session manager.
            var handler = mOnGroupMessageReceive;

            if (handler != null)
            {
                handler(player, message);
            }
        }

        #endregion Methods

        #region ---------------- IGroupConnectionManager Reordered Methods ----------------

        /// <summary>
        /// Shutdown this instance.
        /// </summary>
        public void Shutdown()
        {
            // Shutdown the connection manager.
            mConnectionManager.Shutdown();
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
            return mConnectionManager.SendMessage(playerID, message);
        }

        public void SendMessageToPlayers(IEnumerable<NetworkPlayerID> receipientPlayerIDs, Message message)
        {
            // The whole recipient set goes to the connection manager in one call, so the order and
            // partial-failure behaviour are whatever that manager does.
            mConnectionManager.SendMessageToPlayers(receipientPlayerIDs, message);
        }

        public bool IsPlayerConnectionOpen(NetworkPlayerID playerID, bool canBeOpening = false)
        {
            return mConnectionManager.IsPlayerConnectionOpen(playerID, canBeOpening);
        }

        public bool OpenConnection(NetworkPlayerID playerID)
        {
            return mConnectionManager.OpenConnection(playerID);
        }

        public void RequestCloseConnection(NetworkPlayerID playerID)
        {
            mConnectionManager.RequestCloseConnection(playerID);
        }

        public void SetGroupClosed(bool isClosed)
        {
            mConnectionManager.SetGroupClosed(isClosed);
        }

        #endregion ---------------- IGroupConnectionManager Reordered Methods ----------------

        #region ---------------- IGroupConnectionManager Properties ----------------



        public IPeerDescriptor LocalPeerDescriptor
        {
            get { return mConnectionManager.LocalPeerDescriptor; }
        }

        #endregion ---------------- IGroupConnectionManager Properties ----------------

    }

}
