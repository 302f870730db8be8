using System.Collections.Generic;

using Carbon.Core;

namespace Carbon.Network
{
    public delegate void PlayerRosterDataUpdateHandler();

    /// <summary>
    /// Defines a specialized and reusable PlayerGroup implementation that uses a PlayerGroupProxy internally
    /// </summary>
    /// <typeparam name="TGroupProxy">(IPlayerGroupProxy) An IPlayerGroupProxy implementation that this Group will use internevallay</typeparam>
    public abstract class PlayerGroupBase<TGroupProxy> : PlayerGroupBase
        where TGroupProxy : IPlayerGroupProxy
    {
        /// <summary>
        /// The underlying group proxy that this PlayerGroup uses
        /// </summary>
        protected TGroupProxy mGroupProxy;

        #region Properties

        public override int MemberLimit
        {
            get
            {
                return base.MemberLimit;
            }
            set
            {
                base.MemberLimit = value;
                this.mGroupProxy.MaxMemberCount = value;
            }
        }

        #endregion

        /// <summary>
        /// Required constructor for PlayerGroupBase and subclasses
        /// </summary>
        protected PlayerGroupBase(TGroupProxy groupProxy)
        {
            this.mGroupProxy = groupProxy;
        }

        /// <summary>
        /// Subscribes to the proxy after the base class has set up. Shutdown unsubscribes first and
        /// only then leaves, so the proxy's leave events do not reach a group that is shutting
        /// down.
        /// </summary>
        protected override void InternalInitialize()
        {
            base.InternalInitialize();
            this.mGroupProxy.OnGroupCreated += OnProxyGroupCreated;
            this.mGroupProxy.OnHostMigrated += OnProxyHostMigrated;
            this.mGroupProxy.OnPlayerJoin += OnProxyPlayerJoin;
            this.mGroupProxy.OnPlayerLeave += OnProxyPlayerLeave;
            this.mGroupProxy.OnPlayerMessage += OnProxyPlayerMessage;
        }

        protected override void InternalShutdown()
        {
            this.mGroupProxy.OnGroupCreated -= OnProxyGroupCreated;
            this.mGroupProxy.OnHostMigrated -= OnProxyHostMigrated;
            this.mGroupProxy.OnPlayerJoin -= OnProxyPlayerJoin;
            this.mGroupProxy.OnPlayerLeave -= OnProxyPlayerLeave;
            this.mGroupProxy.OnPlayerMessage -= OnProxyPlayerMessage;

            this.mGroupProxy.Leave();
            base.InternalShutdown();
        }

        /// <summary>
        /// The proxy creates the group as its host; the group becomes active when the proxy
        /// reports the group created.
        /// </summary>
        public override bool CreateGroup(int memberLimit)
        {
            return base.CreateGroup(memberLimit) && this.mGroupProxy.Create(memberLimit, false);
        }

        /// <summary>
        /// The proxy asks the host to join; the group is entered when the proxy reports the local
        /// player joined.
        /// </summary>
        public override bool JoinGroup(ulong groupID)
        {
            return base.JoinGroup(groupID) && this.mGroupProxy.Join();
        }

        private void OnProxyGroupCreated(ulong groupID)
        {
            this.GroupID = groupID;
            PostNetworkEvent(new GroupCreateEvent(groupID, PlayerGroupSetupStatus.Successful), NetworkEventType.Always);
        }

        private void OnProxyHostMigrated(ulong groupID, NetworkPlayerID preHost, NetworkPlayerID newHost)
        {
            this.HostPlayerID = newHost;
            InvokeOnHostMigrate(preHost, newHost);
        }

        private void OnProxyPlayerJoin(NetworkPlayerID playerID)
        {
            OnPlayerJoin(playerID);
        }

        private void OnProxyPlayerLeave(NetworkPlayerID playerID)
        {
            OnPlayerLeave(playerID, PlayerGroupLeaveReason.Normal);
        }

        private void OnProxyPlayerMessage(NetworkPlayerID playerID, Message msg)
        {
            OnLobbyMessageReceive(playerID, msg);
        }

        /// <summary>
        /// Sends under mLockObject, so sends are serialized with other work that holds this lock.
        /// </summary>
        protected override void SendMessageToPlayer(NetworkPlayerID playerID, Message message)
        {
            lock (this.mLockObject)
            {
                this.mGroupProxy.Send(playerID, message);
            }
        }

        protected override void SendMessageToPlayers(IEnumerable<NetworkPlayerID> receipientPlayerIDs, Message message)
        {
            lock (this.mLockObject)
            {
                foreach (NetworkPlayerID playerID in receipientPlayerIDs)
                {
                    this.mGroupProxy.Send(playerID, message);
                }
            }
        }
    }
}
