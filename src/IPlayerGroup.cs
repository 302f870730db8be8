/*
 * Delegates and the contract for a group of networked players, extended by the party and session
 * interfaces. A group is created with a member limit or joined by its ID, and setup, host changes,
 * disconnects, players joining, leaving, chatting and exiting are all reported through events. The
 * group tracks its host, the local player and the member IDs, and Update is expected once per game
 * tick.
 */
using System.Collections.Generic;

namespace Carbon.Network
{
	public delegate void PlayerGroupJoinHandler(PlayerGroupSetupStatus status);
	public delegate void PlayerGroupCreateHandler(PlayerGroupSetupStatus status);
	public delegate void PlayerGroupHostMigrateHandler(NetworkPlayerID previousHostID, NetworkPlayerID newHostID);
	public delegate void PlayerGroupDisconnectHandler();
	public delegate void PlayerGroupPlayerJoinHandler(NetworkPlayerID playerID);
	public delegate void PlayerGroupPlayerLeaveHandler(NetworkPlayerID playerID, PlayerGroupLeaveReason reason);
	public delegate void PlayerGroupPlayerChatHandler(NetworkPlayerID playerID, PlayerChatType chatType, string text);
	public delegate void PlayerGroupPlayerExitGameHandler(NetworkPlayerID playerID);

	/// <summary>
	///		The <see cref="IPlayerGroup"/> interface defines the public interface for a group of players.
	/// </summary>
	public interface IPlayerGroup
	{
		event PlayerGroupCreateHandler GroupCreate;
		event PlayerGroupJoinHandler GroupEnter;
		event PlayerGroupHostMigrateHandler GroupHostMigrate;
		event PlayerGroupDisconnectHandler GroupDisconnect;
		event PlayerGroupPlayerJoinHandler PlayerJoin;
		event PlayerGroupPlayerLeaveHandler PlayerLeave;
		event PlayerGroupPlayerChatHandler PlayerChat;
		event PlayerGroupPlayerExitGameHandler PlayerExitGame;

		ulong GroupID { get; set; }
		bool IsGroupIDValid { get; }

		bool IsActive { get; }

		int MemberLimit { get; set; }

		string GroupType { get; }

		NetworkPlayerID HostPlayerID { get; set; }

		bool IsHost { get; }

		NetworkPlayerID LocalPlayerID { get; }

		List<NetworkPlayerID> PlayerIDs { get; }

		int PlayerCount { get; }

		/// <summary>
		/// Besides the bool result, the setup outcome is reported through GroupCreate or
		/// GroupEnter, each carrying a PlayerGroupSetupStatus of Failed or Successful.
		/// </summary>
		bool CreateGroup(int memberLimit);
		bool JoinGroup(ulong groupID);
		/// <summary>
		/// The reason is a PlayerGroupLeaveReason such as Normal, Migrate, StartGame or Kick.
		/// </summary>
		void LeaveGroup(PlayerGroupLeaveReason reason);

		bool IsPlayerHost(NetworkPlayerID playerID);
		bool IsPlayerInGroup(NetworkPlayerID playerID);

		void SendChatToPlayer(NetworkPlayerID playerID, PlayerChatType chatType, string chatText);
		void SendChatToAllPlayers(PlayerChatType chatType, string chatText);

		/// <summary>
		///		Triggered once per game tick
		/// </summary>
		void Update();
	}
}
