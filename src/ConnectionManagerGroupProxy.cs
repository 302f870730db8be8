using System;
using System.Collections.Generic;
using System.Linq;

using Carbon.Core;
using Carbon.Core.Collections;
using Carbon.Core.IO.Streams;

namespace Carbon.Network
{
	/// <summary>
	/// Implementation of the PlayerGroupProxy that uses the ConnectionManager to transport messages
	/// </summary>
	public class ConnectionManagerGroupProxy : IPlayerGroupProxy
    {
        #region Events

        /// <summary>
        /// Each event starts with an empty handler, so raising it never hits a null delegate even
        /// when nobody has subscribed.
        /// </summary>
        public event PlayerGroupProxyGroupCreatedHandler OnGroupCreated = groupID => { };
        public event PlayerGroupProxyPlayerJoinHandler OnPlayerJoin = player => { };
        public event PlayerGroupProxyPlayerLeaveHandler OnPlayerLeave = player => { };
        public event PlayerGroupProxyPlayerMessageHandler OnPlayerMessage = (player, msg) => { };

        public event PlayerGroupProxyHostMigratedHandler OnHostMigrated = (groupID, preHost, newHost) => { };

        #endregion

        #region Members

        protected IConnectionManager mConnectionManager;

        protected ulong mGroupID;
        protected int mMaxPlayers;
        protected NetworkPlayerID mHostID;
        protected NetworkPlayerID mLocalPlayerID;
        protected Collection<NetworkPlayerID> mMembers;
        protected bool mIsClosed;

        public bool IsClosed
        {
            get { return this.mIsClosed; }
            set { this.mIsClosed = value; }
        }

        public Collection<NetworkPlayerID> MemberIDs
        {
            get { return this.mMembers; }
        }

        public int MaxMemberCount
        {
            get { return this.mMaxPlayers; }
            set { this.mMaxPlayers = value; }
        }

        /// <summary>
        /// Returns the highest round-trip latency among members that have connection data. It
        /// returns 0 when there are no members, no data, or no connection manager. For example,
        /// members at 40, 120 and 75 give 120.
        /// </summary>
        public long WorstCaseLatencyMS
        {
            get
            {
                long worstLatencyMS = 0;

                if (this.mConnectionManager != null)
                {
                    foreach (NetworkPlayerID playerID in this.mMembers)
                    {
                        var connData = this.mConnectionManager.GetConnectionDataForPlayerID(playerID);
                        if (connData != null)
                        {
                            if (worstLatencyMS < connData.RoundTripLatencyMS)
                            {
                                worstLatencyMS = connData.RoundTripLatencyMS;
                            }
                        }
                    }
                }

                return worstLatencyMS;
            }
        }

        #endregion

        #region IPlayerGroupProxy Implementation

        /// <summary>
        /// Must run before any other member is used, because mMembers and the event subscriptions
        /// are only set up here. The manager must not be null, since it is dereferenced straight
        /// away.
        /// </summary>
        public bool Initialize(ulong groupID, NetworkPlayerID hostID, int maxMembers, IConnectionManager manager)
        {
            this.mConnectionManager = manager;
            this.mConnectionManager.NetworkConnectionOpen += OnNetworkConnectionOpen;
            this.mConnectionManager.NetworkConnectionDisconnect += OnNetworkConnectionDisconnect;
            this.mConnectionManager.NetworkConnectionClose += OnNetworkConnectionClose;
            this.mConnectionManager.NetworkConnectionMessageReceive += OnNetworkConnectionMessageReceive;

            this.mGroupID = groupID;
            this.mHostID = hostID;
            this.mMaxPlayers = maxMembers;
            this.mLocalPlayerID = NetworkPlayerIDManager.Instance.LocalPlayerID;

            // The capacity hint is only the initial size. The join check against mMaxPlayers is
            // what enforces the limit.
            this.mMembers = new Collection<NetworkPlayerID>(mMaxPlayers);

            return true;
        }

        private void OnNetworkConnectionOpen(NetworkPlayerID player)
        {
            // Note: connection is opened at the transport layer.
            //       this has nothing to do with the group proxy level.
            // The player will not join until a PlayerGroupPresenceMessage is received.
        }

        /// <summary>
        /// Duplicate joins are ignored. Only the host rebroadcasts the full roster, so that every
        /// member learns about everyone else. OnPlayerJoin fires once per new member.
        /// </summary>
        protected virtual void HandlePlayerJoin(NetworkPlayerID player)
        {
            if (!this.mMembers.Contains(player))
            {
                lock (this.mMembers)
                {
                    this.mMembers.Add(player);
                }

                if (mHostID.IsLocalPlayer())
                {
                    var presence = new PlayerGroupPresenceMessage(player, PlayerGroupPresenceMessage.PresenceStatus.Join, mGroupID);
                    // Copies the roster at this moment, so later changes to mMembers do not alter
                    // the message being sent.
                    presence.GroupMembers = new List<NetworkPlayerID>(this.mMembers);
                    Send(presence);
                }

                this.OnPlayerJoin(player);
            }
        }

        /// <summary>
        /// OnPlayerLeave is raised only if the player was actually a member. When the host leaves,
        /// the members that remain all pick the same new host, the lowest player ID, and raise
        /// OnHostMigrated. The close of the player's connection is requested whether or not they
        /// were a member.
        /// </summary>
        protected virtual void HandlePlayerLeft(NetworkPlayerID playerID)
        {
            // player left, remove them
            bool removed;
            lock (this.mMembers)
            {
                removed = this.mMembers.Remove(playerID);
            }
            if (removed)
            {
                OnPlayerLeave(playerID);
            }
            if (removed && playerID == this.mHostID && this.mMembers.Contains(this.mLocalPlayerID))
            {
                this.mHostID = this.mMembers.Min();
                this.OnHostMigrated(this.mGroupID, playerID, this.mHostID);
            }

            // close connection to player
            this.mConnectionManager.RequestCloseConnection(playerID);
        }

        private void OnNetworkConnectionClose(NetworkPlayerID player)
        {
            this.HandlePlayerLeft(player);
        }

        private void OnNetworkConnectionDisconnect(NetworkPlayerID player)
        {
            this.HandlePlayerLeft(player);
        }

        private void OnNetworkConnectionMessageReceive(NetworkPlayerID player, Message message)
        {
            switch (message.UniqueType)
            {
                case MessageType.PlayerGroupPresence:
                    var presence = (PlayerGroupPresenceMessage)message;
                    // Handle Join
                    if (presence.Status == PlayerGroupPresenceMessage.PresenceStatus.Join)
                    {
                        // a player may only ask the host to join as itself; a client takes joins from the host only
                        if (mHostID.IsLocalPlayer() ? presence.PlayerID != player : player != this.mHostID)
                        {
                            break;
                        }
                        // The full or closed check runs before HandlePlayerJoin. Once a player has
                        // been added, later joins from them are accepted quietly, so it would be
                        // too late to reject them.
                        if (mHostID.IsLocalPlayer())
                        {
                            // The host is handling join request, this is an accepting the player
                            if (this.mIsClosed || this.mMaxPlayers <= this.mMembers.Count)
                            {
                                // This must be handled before added, 
                                // due to that PlayerGroupPresenceMessage handles gracefully for already added Players
                                this.mConnectionManager.RequestCloseConnection(player);
                                return;
                            }
                            // Resets the timeout for this accepted player before they are added.
                            this.mConnectionManager.ResetTimeout(player);
                        	
                        }
                        else
                        {
                            // On a client, this adds the roster members from the host's broadcast.
                            // The announced player is skipped here and added by the shared call
                            // below, so it is not processed twice.
                            if (presence.GroupMembers != null && presence.GroupMembers.Count > 0)
                            {
                                foreach (var playerID in presence.GroupMembers)
                                {
                                    if (playerID != presence.PlayerID)
                                    { 
                                        HandlePlayerJoin(playerID);
                                    }
                    
                                }
                            }
                        }
                        
                        // The host and clients both end up here. The host adds the requester, and
                        // a client adds the newly announced player.
                        this.HandlePlayerJoin(presence.PlayerID);
                    }
                    // Handle Leave
                    else if (presence.Status == PlayerGroupPresenceMessage.PresenceStatus.Leave)
                    {
                        // a player may only announce its own leave; the host may remove any member
                        if (presence.PlayerID == player || player == this.mHostID)
                        {
                            this.HandlePlayerLeft(presence.PlayerID);
                        }
                    }

                    break;
                // Any message that is not a presence message is passed to subscribers along with
                // the sender.
                default:
                    this.OnPlayerMessage(player, message);
                    break;
            }
        }

        // Client message
        public bool Join()
        {
            // only from the client...this method is just for us, to tell the host we want to join
            Send(this.mHostID, new PlayerGroupPresenceMessage(NetworkPlayerIDManager.Instance.LocalPlayerID, PlayerGroupPresenceMessage.PresenceStatus.Join, this.mGroupID));

            return true;
        }

        // Host message
        public bool Create(int maxPlayers, bool startClosed)
        {
            // Overrides the capacity given to Initialize. The host joins its own group after
            // OnGroupCreated has been raised.
            this.mMaxPlayers = maxPlayers;
            this.mIsClosed = startClosed;

            this.OnGroupCreated(this.mGroupID);

            // host is joining the group
            this.HandlePlayerJoin(mHostID);
            return true;
        }

        public virtual void Leave()
        {
            // Setting mConnectionManager to null at the end makes repeated calls do nothing.
            if (this.mConnectionManager == null) { return; }

            // The Leave message must be sent before the subscriptions are dropped and the
            // connections are closed, otherwise it can never reach the host.
            if (!this.mHostID.IsLocalPlayer())
            {
                // we are a client,tell the host we are leaving
                Send(this.mHostID, new PlayerGroupPresenceMessage(this.mLocalPlayerID, PlayerGroupPresenceMessage.PresenceStatus.Leave, this.mGroupID));
            }

            this.mConnectionManager.NetworkConnectionOpen -= OnNetworkConnectionOpen;
            this.mConnectionManager.NetworkConnectionDisconnect -= OnNetworkConnectionDisconnect;
            this.mConnectionManager.NetworkConnectionClose -= OnNetworkConnectionClose;
            this.mConnectionManager.NetworkConnectionMessageReceive -= OnNetworkConnectionMessageReceive;

            this.mConnectionManager.RequestCloseAllConnections();
            this.mConnectionManager = null;
        }

        public virtual bool Kick(NetworkPlayerID playerID)
        {
            // Only the host may kick, and a client gets false.
            if (!this.mHostID.IsLocalPlayer()) { return false; }

            var presence = new PlayerGroupPresenceMessage(playerID, PlayerGroupPresenceMessage.PresenceStatus.Leave, this.mGroupID);

            // cache the member ids list to broad cast this kick
            presence.GroupMembers = new List<NetworkPlayerID>(this.mMembers);
            presence.GroupMembers.Remove(playerID);

            // Sent to the members before local removal, while the kicked player's connection is
            // still open.
            Send(presence);

            // handle kicking locally
            HandlePlayerLeft(playerID);

            return true;
        }

        public bool IsMember(NetworkPlayerID playerID)
        {
            return this.mMembers.Contains(playerID);
        }

        public void Send(Message msg)
        {
            // Walks the list backwards so that a member being removed during a send does not cause
            // entries to be skipped.
            for (int i = this.mMembers.Count - 1; i >= 0; --i)
            {
                this.Send(this.mMembers[i], msg);
            }
        }

        public void Send(NetworkPlayerID playerID, Message msg)
        {
            // ignore self
            if (!playerID.IsLocalPlayer())
            {
                this.mConnectionManager.SendMessage(playerID, msg);
            }
        }

        #endregion
    }
}
