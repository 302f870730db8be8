/*
 * Offline IPlayerGroupProxy that keeps membership in memory and sends nothing. Members change only
 * through the protected AddPlayer and RemovePlayer, which a subclass such as NullSessionProxy
 * calls. These raise OnPlayerJoin and OnPlayerLeave only when the member set actually changes.
 * Create raises OnGroupCreated but ignores its arguments, and Join, Leave, Kick and both Send
 * overloads do nothing.
 */
using System;
using System.Collections.Generic;

using Carbon.Core;
using Carbon.Core.Collections;

namespace Carbon.Network
{
    /// <summary>
    /// A proxy for a player group with no network transmission.
    /// Used for offline testing, etc.
    /// </summary>
    public class NullPlayerGroupProxy : IPlayerGroupProxy
    {
        protected ulong mGroupID;
        protected Collection<NetworkPlayerID> mMembers;
        protected int mMaxMembers;

        public bool IsClosed { get; set; }

        public Collection<NetworkPlayerID> MemberIDs
        {
            get { return this.mMembers; }
        }

        public int MaxMemberCount
        {
            get { return this.mMaxMembers; }
            set { this.mMaxMembers = value; }
        }

        #region ctor

        public NullPlayerGroupProxy()
        {
            this.mMembers = new Collection<NetworkPlayerID>();
            // Default limit, only read back through MaxMemberCount; AddPlayer does not check it.
            this.mMaxMembers = 16;
            // Fixed ID reported through OnGroupCreated when Create is called.
            this.mGroupID = 1234;
        }

        #endregion

        #region Events

        /// <summary>
        /// Each event starts with an empty handler, so raising it with no subscribers does not
        /// throw.
        /// </summary>
        public event PlayerGroupProxyGroupCreatedHandler OnGroupCreated = groupID => { };
        public event PlayerGroupProxyPlayerJoinHandler OnPlayerJoin = player => { };
        public event PlayerGroupProxyPlayerLeaveHandler OnPlayerLeave = player => { };
        public event PlayerGroupProxyPlayerMessageHandler OnPlayerMessage = (player, msg) => { };

        public event PlayerGroupProxyHostMigratedHandler OnHostMigrated = (groupID, preHost, newHost) => { };

        #endregion

        #region Methods

        /// <summary>
        /// A duplicate add is ignored and raises no event.
        /// </summary>
        protected void AddPlayer(NetworkPlayerID playerID)
        {
            if (!this.mMembers.Contains(playerID))
            {
                this.mMembers.Add(playerID);
                this.OnPlayerJoin(playerID);
            }
        }

        /// <summary>
        /// Removing a player who is not a member does nothing and raises no event.
        /// </summary>
        protected void RemovePlayer(NetworkPlayerID playerID)
        {
            if (this.mMembers.Contains(playerID))
            {
                this.mMembers.Remove(playerID);
                this.OnPlayerLeave(playerID);
            }
        }

        #endregion

        #region IPlayerGroupProxy Methods

        /// <summary>
        /// Reports success without changing membership.
        /// </summary>
        public bool Join()
        {
            return true;
        }

        /// <summary>
        /// maxPlayers and startClosed are ignored, so MaxMemberCount and IsClosed keep their
        /// current values.
        /// </summary>
        public bool Create(int maxPlayers, bool startClosed)
        {
            this.OnGroupCreated(this.mGroupID);
            return true;
        }

        public void Leave()
        {
        }

        public bool IsMember(NetworkPlayerID playerID)
        {
            return this.mMembers.Contains(playerID);
        }

        /// <summary>
        /// Reports success without removing the player or raising OnPlayerLeave.
        /// </summary>
        public bool Kick(NetworkPlayerID playerID)
        {
            return true;
        }

        public void Send(Message msg)
        {
        }

        public void Send(NetworkPlayerID playerID, Message msg)
        {
        }

        #endregion
    }
}
