/*
 * Numbers every network message kind as a ushort, grouped into social, lobby, session and game
 * messages; NotSet is 0 and the rest count up in declaration order.
 */
namespace Carbon.Network
{
	public enum MessageType : ushort
	{
		NotSet							= 0,

		// Social messages
		ConnectionRequest,
		ConnectionRequestAck,
		ConnectionClose,
		Heartbeat,
		HeartbeatAck,
		TimeoutDisable,

		PlayerGroupPresence,

		PartyJoinLobby,
		PartyMetaData,


		// Lobby messages
		LobbyCountdownStart,
		LobbyCountdownFinish,
		LobbyCountdownFinishAck,
		LobbyCountdownCancel,
		LobbyCountdownCancelRequest,
		LobbyLoadingStart,
		LobbyLoadingFinish,
		LobbyKickPlayer,
		LobbyMetaData,
		LobbyMigrate,
		LobbyChat,
		LobbySessionStart,
		LobbyHostMigrate,


		// Session messages
		SessionConnected,
		SessionConnectedAck,
		SessionLeave,
		SessionChat,
		SessionExitGame,
		SessionKickVote,
		SessionPlayerAPM,
		SessionPlayerSurrenderVote,
		SessionPlayerVariancePing,


		// Game messages
		SimChecksum,

		SimCommands,
		SimCommandsConsolidated,
		SimCommandFrames,
		SimRequestResendCommands,

		SimPlayerDrop,
		SimDesync,


		/// <summary>
		/// Max follows the last entry, so its value equals the number of values including NotSet;
		/// inserting any entry shifts every later number.
		/// </summary>
		Max
	}
}
