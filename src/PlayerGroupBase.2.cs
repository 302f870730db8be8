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
		protected List<NetworkPlayerID> mPlayerIDs;

		protected GroupCreationStage mCreationStage;

		#endregion

		#region Private Types and Data

		/// <summary>
		/// This holds network events that arrived too early to be handled.
		/// </summary>
		private List<NetworkEventBase> mCachedNetworkEvents;

		private NetworkEventSystem mNetworkEventSystem;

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
				throw null;
			}

			set
			{
				throw null;
			}
		}

		public bool IsGroupIDValid
		{
			get
			{
				throw null;
			}
		}

		public bool IsActive
		{
			get
			{
				throw null;
			}
		}

		public virtual int MemberLimit
		{
			get
			{
				throw null;
			}

			set
			{
				throw null;
			}
		}

		public NetworkPlayerID HostPlayerID
		{
			get { throw null; }

			set
			{
				throw null;
			}
		}

		public bool IsHost
		{
			get
			{
				throw null;
			}
		}

		public NetworkPlayerID LocalPlayerID
		{
			get { throw null; }
		}

		public List<NetworkPlayerID> PlayerIDs
		{
			get { throw null; }
			set
			{
				throw null;
			}
		}

		public int PlayerCount
		{
			get { throw null; }
		}

		#endregion

		#region Overridden Methods

		public override string ToString()
		{
			throw null;
		}

		#endregion

		#region Public Methods

		public virtual bool CreateGroup(int memberLimit)
		{
			throw null;
		}

		public virtual bool JoinGroup(ulong groupID)
		{
			throw null;
		}

		public virtual void LeaveGroup(PlayerGroupLeaveReason reason)
		{
			throw null;
		}

		public bool IsPlayerHost(NetworkPlayerID playerID)
		{
			throw null;
		}

		public virtual bool IsPlayerInGroup(NetworkPlayerID playerID)
		{
			throw null;
		}

		public virtual void SendChatToPlayer(NetworkPlayerID playerID, PlayerChatType chatType, string chatText)
		{
			throw null;
		}

		public virtual void SendChatToAllPlayers(PlayerChatType chatType, string chatText)
		{
			throw null;
		}

		public virtual void Update()
		{
			throw null;
		}

		protected void AddNetworkHandler<T>(Carbon.Core.Events.EventHandler<T> handler) where T : NetworkEventBase
		{
			throw null;
		}

		protected void PostNetworkEvent(NetworkEventBase e, NetworkEventType type)
		{
			throw null;
		}

		/// <summary>
		/// Each subclass builds its own chat message. The destination group ID may be kAllGroupsID
		/// to target every group.
		/// </summary>
		protected abstract IChatMessage CreateChatMessage(PlayerChatType chatType, string chatText,
			ulong destinationGroupID);

		protected virtual void InternalInitialize()
		{
			throw null;
		}

		protected virtual void InternalShutdown()
		{
			throw null;
		}

		protected virtual void InternalClearEventHandlers()
		{
			throw null;
		}

		protected virtual void InternalAddPlayerIDToGroup(NetworkPlayerID playerID)
		{
			throw null;
		}

		protected virtual void InternalRemovePlayerIDFromGroup(NetworkPlayerID playerID, PlayerGroupLeaveReason reason)
		{
			throw null;
		}

		protected virtual void InvokeOnHostMigrate(NetworkPlayerID previousHostID, NetworkPlayerID newHostID)
		{
			throw null;
		}

		#endregion

		#region Internal Methods

		protected virtual void SendMessageToPlayer(NetworkPlayerID playerID, Message message)
		{
			throw null;
		}

		protected virtual void SendMessageToPlayers(IEnumerable<NetworkPlayerID> receipientPlayerIDs, Message message)
		{
			throw null;
		}

		protected void SendMessageToAllPlayers(Message message)
		{
			throw null;
		}

		#endregion

		#region Private Methods

		private void OnNetworkConnectionDisconnect(NetworkPlayerID playerID)
		{
			throw null;
		}

		protected void OnGroupCreate(GroupCreateEvent e)
		{
			throw null;
		}

		protected virtual void OnGroupEnter(GroupEnterEvent e)
		{
			throw null;
		}

		protected void OnGroupMigrate(GroupMigrateEvent e)
		{
			throw null;
		}

		protected virtual void OnGroupDisconnect(GroupDisconnectEvent e)
		{
			throw null;
		}

		protected virtual void OnPlayerJoin(PlayerJoinEvent e)
		{
			throw null;
		}

		/// <summary>
		/// This overload returns a bool so that an override can report whether the join was taken;
		/// the event overload above carries the same join as an event object.
		/// </summary>
		protected virtual bool OnPlayerJoin(NetworkPlayerID playerID)
		{
			throw null;
		}

		protected virtual void OnPlayerLeave(PlayerLeaveEvent e)
		{
			throw null;
		}

		/// <summary>
		/// Like the join overload, this reports through its result whether the leave was taken,
		/// with the reason passed on unchanged.
		/// </summary>
		protected virtual bool OnPlayerLeave(NetworkPlayerID playerID, PlayerGroupLeaveReason reason)
		{
			throw null;
		}

		private void OnPlayerChat(PlayerChatEvent e)
		{
			throw null;
		}

		private void OnPlayerExitGame(PlayerExitGameEvent e)
		{
			throw null;
		}

		protected virtual void InvokeOnPlayerJoin(NetworkPlayerID playerID)
		{
			throw null;
		}

		protected virtual void InvokeOnPlayerLeave(NetworkPlayerID playerID, PlayerGroupLeaveReason reason)
		{
			throw null;
		}

		protected void HandleNetworkEventForCurrentGroup(NetworkEventBase e)
		{
			throw null;
		}

		/// <summary>
		/// Every subclass must handle lobby messages sent by a player, because this base class does
		/// not define their format.
		/// </summary>
		protected abstract void OnLobbyMessageReceive(NetworkPlayerID playerID, Message message);

		private void RemoveAllRemotePlayers()
		{
			throw null;
		}

		#endregion
	}
}
