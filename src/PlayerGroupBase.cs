using System;
using System.Collections.Generic;
using Carbon.Core;
using Carbon.Core.Events;

namespace Carbon.Network
{
	/// <summary>
	/// A <see cref="PlayerGroupBase"/> represents a group of network players. A player group may represent a lobby,
	/// gaming session, party, etc. Typically the network context that a <see cref="PlayerGroupBase"/> is created in, is the
	/// global network and the context into which the player group will enter after creation. While PlayerGroup
	/// objects are running on the local machine, they form the "lobby context". Once the Player Group is in the active
	/// state then the "player group context" is formed, and player groups are treated as separate isolated networks.
	/// </summary>
	public abstract class PlayerGroupBase : IPlayerGroup
	{
		#region Public Types and Data

		/// <summary>
		/// Zero is reserved as the value meaning no group, so a real group ID should never be zero.
		/// </summary>
		public const ulong kInvalidID = 0;

		/// <summary>
		/// The largest ulong is reserved to address every group at once, so it cannot be used as
		/// the ID of a single group.
		/// </summary>
		public const ulong kAllGroupsID = ulong.MaxValue;

		#endregion

		#region Protected Types and Data

		/// <summary>
		/// Creation stage states
		/// </summary>
		protected enum GroupCreationStage
		{
			/// <summary>
			/// This is the default value of the enum, so it is the stage a group holds before
			/// creation or joining starts.
			/// </summary>
			NotSet,
			Creating,
			Joining,
			/// <summary>
			/// Only in this stage is the group treated as its own isolated network, as described on
			/// the class.
			/// </summary>
			Active,
		}

		/// <summary>
		/// Enum to describe when a network event should be fired. The trick is that sometimes the player group starts
		/// to get events before it is completely setup on the local network. For example, a join from a remote player
		/// may occur before the local player has actually joined, or before the local player has transitioned through
		/// migration.
		/// </summary>
		protected enum NetworkEventType
		{
			/// <summary>
			/// Events of this type are delivered at once, whatever the creation stage.
			/// </summary>
			Always,
			/// <summary>
			/// Events of this type may arrive before the local player has finished joining or
			/// migrating, so they can be held back until the group is set up.
			/// </summary>
			FullySetup
		}

		protected IGroupConnectionManager mConnectionManager;

		protected int mMemberLimit;

		/// <summary>
		/// This list is shared with subclasses; when it is changed while events are being handled,
		/// use mLockObject.
		/// </summary>
		protected List<NetworkPlayerID> mPlayerIDs = new List<NetworkPlayerID>();

		protected GroupCreationStage mCreationStage;

		#endregion

		#region Private Types and Data

		/// <summary>
		/// This holds network events that arrived too early to be handled.
		/// </summary>
		private List<NetworkEventBase> mCachedNetworkEvents = new List<NetworkEventBase>();

		private NetworkEventSystem mNetworkEventSystem = new NetworkEventSystem();

		private ulong mGroupID;

		private NetworkPlayerID mHostPlayerID;

		#endregion

		#region Internal Types and Data

		/// <summary>
		/// The field is readonly so that every thread and subclass always locks the same object for
		/// the life of the group.
		/// </summary>
		protected readonly object mLockObject = new object();

		#endregion


		#region Accessor to the event handlers
		public event PlayerGroupCreateHandler GroupCreate;

		public event PlayerGroupJoinHandler GroupEnter;

		public event PlayerGroupMigrateHandler GroupMigrate;

		public event PlayerGroupHostMigrateHandler GroupHostMigrate;

		public event PlayerGroupDisconnectHandler GroupDisconnect;

		public event PlayerGroupPlayerJoinHandler PlayerJoin;

		public event PlayerGroupPlayerLeaveHandler PlayerLeave;

		public event PlayerGroupPlayerChatHandler PlayerChat;

		public event PlayerGroupPlayerExitGameHandler PlayerExitGame;

		#endregion

		#region Public Properties

		public abstract string GroupType { get; }

		public ulong GroupID
		{
			get
			{
				return mGroupID;
			}

			set
			{
				mGroupID = value;
			}
		}

		public bool IsGroupIDValid
		{
			get
			{
				return GroupID != kInvalidID;
			}
		}

		public bool IsActive
		{
			get
			{
				return mCreationStage == GroupCreationStage.Active;
			}
		}

		public virtual int MemberLimit
		{
			get
			{
				return mMemberLimit;
			}

			set
			{
				mMemberLimit = value;
			}
		}

		public NetworkPlayerID HostPlayerID
		{
			get { return mHostPlayerID; }

			set
			{
				mHostPlayerID = value;
			}
		}

		public bool IsHost
		{
			get
			{
				return mHostPlayerID == LocalPlayerID;
			}
		}

		public NetworkPlayerID LocalPlayerID
		{
			get { return NetworkPlayerIDManager.Instance.LocalPlayerID; }
		}

		public List<NetworkPlayerID> PlayerIDs
		{
			get { return mPlayerIDs; }
			set
			{
				mPlayerIDs = value;
			}
		}

		public int PlayerCount
		{
			get { return mPlayerIDs.Count; }
		}

		#endregion

		#region Overridden Methods

		public override string ToString()
		{
			return $"{GroupType} [GroupID: {mGroupID}, Host: {mHostPlayerID}, Players: {PlayerCount}]";
		}

		#endregion

		#region Public Methods

		/// <summary>
		/// The group becomes active when its GroupCreateEvent is handled.
		/// </summary>
		public virtual bool CreateGroup(int memberLimit)
		{
			InternalInitialize();
			MemberLimit = memberLimit;
			mCreationStage = GroupCreationStage.Creating;
			return true;
		}

		/// <summary>
		/// The group becomes active when its GroupEnterEvent is handled.
		/// </summary>
		public virtual bool JoinGroup(ulong groupID)
		{
			InternalInitialize();
			GroupID = groupID;
			mCreationStage = GroupCreationStage.Joining;
			return true;
		}

		public virtual void LeaveGroup(PlayerGroupLeaveReason reason)
		{
			RemoveAllRemotePlayers();
			InternalRemovePlayerIDFromGroup(LocalPlayerID, reason);
			InvokeOnPlayerLeave(LocalPlayerID, reason);
			InternalShutdown();
		}

		public bool IsPlayerHost(NetworkPlayerID playerID)
		{
			return playerID == mHostPlayerID;
		}

		public virtual bool IsPlayerInGroup(NetworkPlayerID playerID)
		{
			lock (mLockObject)
			{
				return mPlayerIDs.Contains(playerID);
			}
		}

		public virtual void SendChatToPlayer(NetworkPlayerID playerID, PlayerChatType chatType, string chatText)
		{
			SendMessageToPlayer(playerID, (Message)CreateChatMessage(chatType, chatText, mGroupID));
		}

		public virtual void SendChatToAllPlayers(PlayerChatType chatType, string chatText)
		{
			SendMessageToAllPlayers((Message)CreateChatMessage(chatType, chatText, mGroupID));
		}

		/// <summary>
		/// Delivers the events posted since the last update. Once the group is active, the events
		/// held back until then are posted, to be delivered on the next update.
		/// </summary>
		public virtual void Update()
		{
			mNetworkEventSystem.Update();

			if (IsActive)
			{
				NetworkEventBase[] cachedEvents;
				lock (mLockObject)
				{
					cachedEvents = mCachedNetworkEvents.ToArray();
					mCachedNetworkEvents.Clear();
				}

				foreach (NetworkEventBase e in cachedEvents)
				{
					HandleNetworkEventForCurrentGroup(e);
				}
			}
		}

		protected void AddNetworkHandler<T>(Carbon.Core.Events.EventHandler<T> handler) where T : NetworkEventBase
		{
			mNetworkEventSystem.AddHandler(handler);
		}

		/// <summary>
		/// FullySetup events are held while the group is not active, and after it becomes active
		/// until the held ones are posted, so they keep their order.
		/// </summary>
		protected void PostNetworkEvent(NetworkEventBase e, NetworkEventType type)
		{
			lock (mLockObject)
			{
				if (type == NetworkEventType.FullySetup && (!IsActive || mCachedNetworkEvents.Count > 0))
				{
					mCachedNetworkEvents.Add(e);
					return;
				}
			}

			HandleNetworkEventForCurrentGroup(e);
		}

		/// <summary>
		/// Each subclass builds its own chat message. The destination group ID may be kAllGroupsID
		/// to target every group.
		/// </summary>
		protected abstract IChatMessage CreateChatMessage(PlayerChatType chatType, string chatText,
			ulong destinationGroupID);

		/// <summary>
		/// Adds the group's network event handlers and, when the group runs over a connection
		/// manager, listens to its players leaving and its messages.
		/// </summary>
		protected virtual void InternalInitialize()
		{
			AddNetworkHandler<GroupCreateEvent>(OnGroupCreate);
			AddNetworkHandler<GroupEnterEvent>(OnGroupEnter);
			AddNetworkHandler<GroupMigrateEvent>(OnGroupMigrate);
			AddNetworkHandler<GroupDisconnectEvent>(OnGroupDisconnect);
			AddNetworkHandler<PlayerJoinEvent>(OnPlayerJoin);
			AddNetworkHandler<PlayerLeaveEvent>(OnPlayerLeave);
			AddNetworkHandler<PlayerChatEvent>(OnPlayerChat);
			AddNetworkHandler<PlayerExitGameEvent>(OnPlayerExitGame);

			if (mConnectionManager != null)
			{
				mConnectionManager.Group = this;
				mConnectionManager.GroupPlayerLeft += OnNetworkConnectionDisconnect;
				mConnectionManager.GroupMessageReceive += OnLobbyMessageReceive;
			}
		}

		/// <summary>
		/// Drops the handlers, the pending events and the public event listeners, and returns the
		/// group to the NotSet stage.
		/// </summary>
		protected virtual void InternalShutdown()
		{
			if (mConnectionManager != null)
			{
				mConnectionManager.GroupPlayerLeft -= OnNetworkConnectionDisconnect;
				mConnectionManager.GroupMessageReceive -= OnLobbyMessageReceive;
			}

			mNetworkEventSystem.RemoveAllHandlers();
			lock (mLockObject)
			{
				mCachedNetworkEvents.Clear();
			}

			InternalClearEventHandlers();
			mCreationStage = GroupCreationStage.NotSet;
		}

		protected virtual void InternalClearEventHandlers()
		{
			GroupCreate = null;
			GroupEnter = null;
			GroupMigrate = null;
			GroupHostMigrate = null;
			GroupDisconnect = null;
			PlayerJoin = null;
			PlayerLeave = null;
			PlayerChat = null;
			PlayerExitGame = null;
		}

		protected virtual void InternalAddPlayerIDToGroup(NetworkPlayerID playerID)
		{
			lock (mLockObject)
			{
				mPlayerIDs.Add(playerID);
			}
		}

		protected virtual void InternalRemovePlayerIDFromGroup(NetworkPlayerID playerID, PlayerGroupLeaveReason reason)
		{
			lock (mLockObject)
			{
				mPlayerIDs.Remove(playerID);
			}
		}

		protected virtual void InvokeOnHostMigrate(NetworkPlayerID previousHostID, NetworkPlayerID newHostID)
		{
			GroupHostMigrate?.Invoke(previousHostID, newHostID);
		}

		#endregion

		#region Internal Methods

		protected virtual void SendMessageToPlayer(NetworkPlayerID playerID, Message message)
		{
			mConnectionManager.SendMessage(playerID, message);
		}

		protected virtual void SendMessageToPlayers(IEnumerable<NetworkPlayerID> receipientPlayerIDs, Message message)
		{
			mConnectionManager.SendMessageToPlayers(receipientPlayerIDs, message);
		}

		/// <summary>
		/// Sends to every member but the local player.
		/// </summary>
		protected void SendMessageToAllPlayers(Message message)
		{
			List<NetworkPlayerID> remotePlayerIDs;
			lock (mLockObject)
			{
				remotePlayerIDs = mPlayerIDs.FindAll(playerID => playerID != LocalPlayerID);
			}

			SendMessageToPlayers(remotePlayerIDs, message);
		}

		#endregion

		#region Private Methods

		private void OnNetworkConnectionDisconnect(NetworkPlayerID playerID)
		{
			OnPlayerLeave(playerID, PlayerGroupLeaveReason.ConnectionClose);
		}

		/// <summary>
		/// The creator becomes the host and the first member.
		/// </summary>
		protected void OnGroupCreate(GroupCreateEvent e)
		{
			if (e.Status == PlayerGroupSetupStatus.Successful)
			{
				mCreationStage = GroupCreationStage.Active;
				mHostPlayerID = LocalPlayerID;
				InternalAddPlayerIDToGroup(LocalPlayerID);
			}
			else
			{
				mCreationStage = GroupCreationStage.NotSet;
			}

			GroupCreate?.Invoke(e.Status);
		}

		protected virtual void OnGroupEnter(GroupEnterEvent e)
		{
			if (e.Status == PlayerGroupSetupStatus.Successful)
			{
				mCreationStage = GroupCreationStage.Active;
				InternalAddPlayerIDToGroup(LocalPlayerID);
			}
			else
			{
				mCreationStage = GroupCreationStage.NotSet;
			}

			GroupEnter?.Invoke(e.Status);
		}

		protected void OnGroupMigrate(GroupMigrateEvent e)
		{
			mGroupID = e.NewGroupID;
			GroupMigrate?.Invoke(e.NewGroupID);
		}

		protected virtual void OnGroupDisconnect(GroupDisconnectEvent e)
		{
			RemoveAllRemotePlayers();
			mCreationStage = GroupCreationStage.NotSet;
			GroupDisconnect?.Invoke();
		}

		/// <summary>
		/// Adds the player to the roster and raises PlayerJoin, once per player.
		/// </summary>
		protected virtual void OnPlayerJoin(PlayerJoinEvent e)
		{
			if (IsPlayerInGroup(e.PlayerID))
			{
				return;
			}

			InternalAddPlayerIDToGroup(e.PlayerID);
			InvokeOnPlayerJoin(e.PlayerID);
		}

		/// <summary>
		/// This overload returns a bool so that an override can report whether the join was taken;
		/// the event overload above carries the same join as an event object.
		/// </summary>
		protected virtual bool OnPlayerJoin(NetworkPlayerID playerID)
		{
			// The local player's own join while joining is what enters the group.
			if (playerID == LocalPlayerID && mCreationStage == GroupCreationStage.Joining)
			{
				PostNetworkEvent(new GroupEnterEvent(mGroupID, PlayerGroupSetupStatus.Successful), NetworkEventType.Always);
			}

			PostNetworkEvent(new PlayerJoinEvent(playerID, mGroupID, JoinType.Automatic), NetworkEventType.FullySetup);
			return true;
		}

		/// <summary>
		/// Removes the player from the roster and raises PlayerLeave, only for members.
		/// </summary>
		protected virtual void OnPlayerLeave(PlayerLeaveEvent e)
		{
			if (!IsPlayerInGroup(e.PlayerID))
			{
				return;
			}

			InternalRemovePlayerIDFromGroup(e.PlayerID, e.Reason);
			InvokeOnPlayerLeave(e.PlayerID, e.Reason);
		}

		/// <summary>
		/// Like the join overload, this reports through its result whether the leave was taken,
		/// with the reason passed on unchanged.
		/// </summary>
		protected virtual bool OnPlayerLeave(NetworkPlayerID playerID, PlayerGroupLeaveReason reason)
		{
			PostNetworkEvent(new PlayerLeaveEvent(playerID, mGroupID, reason), NetworkEventType.FullySetup);
			return true;
		}

		private void OnPlayerChat(PlayerChatEvent e)
		{
			PlayerChat?.Invoke(e.PlayerID, e.ChatType, e.ChatText);
		}

		private void OnPlayerExitGame(PlayerExitGameEvent e)
		{
			PlayerExitGame?.Invoke(e.PlayerID);
		}

		protected virtual void InvokeOnPlayerJoin(NetworkPlayerID playerID)
		{
			PlayerJoin?.Invoke(playerID);
		}

		protected virtual void InvokeOnPlayerLeave(NetworkPlayerID playerID, PlayerGroupLeaveReason reason)
		{
			PlayerLeave?.Invoke(playerID, reason);
		}

		/// <summary>
		/// Posts the event to the group's event system when it is addressed to this group or to
		/// every group; events for other groups are dropped.
		/// </summary>
		protected void HandleNetworkEventForCurrentGroup(NetworkEventBase e)
		{
			if (e.DestinationGroupID == mGroupID || e.DestinationGroupID == kAllGroupsID)
			{
				mNetworkEventSystem.Post(e);
			}
		}

		/// <summary>
		/// Every subclass must handle lobby messages sent by a player, because this base class does
		/// not define their format.
		/// </summary>
		protected abstract void OnLobbyMessageReceive(NetworkPlayerID playerID, Message message);

		private void RemoveAllRemotePlayers()
		{
			foreach (NetworkPlayerID playerID in mPlayerIDs.FindAll(id => id != LocalPlayerID))
			{
				InternalRemovePlayerIDFromGroup(playerID, PlayerGroupLeaveReason.Normal);
			}
		}

		#endregion
	}
}
