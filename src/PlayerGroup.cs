/*
 * Enumerations shared by player groups: the setup outcome, why a player left, and the lobby or
 * session chat channel.
 */
using System.Collections.Concurrent;

namespace Carbon.Network
{
	public enum PlayerGroupSetupStatus
	{
		Failed,
		Successful
	}

	public enum PlayerGroupLeaveReason
	{
		Normal,
		Migrate,
		StartGame,
		ConnectionClose,
		UnableToCreateOrJoin,
		UnableToStart,
		FatalError,
		SyncError,
		Disconnect,
		Kick
	}

	public enum PlayerChatType
	{
		LobbyGlobal,
		LobbySystemAnnouncement,
		SessionGlobal,
		SessionTeam
	}
}
