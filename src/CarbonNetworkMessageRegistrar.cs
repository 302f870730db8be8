/*
 * Registers and deregisters the factory method for each lobby, party and session message type on a
 * NetworkMessageFactory. Each MessageType is paired with the matching class's static
 * ConstructMessage. Register and Deregister cover the same 19 types in the same order.
 */
namespace Carbon.Network
{
	using System.Runtime.CompilerServices;

	/// <summary>
	/// The two lists must stay in step. A type added to Register but not to Deregister stays
	/// registered on the factory after Deregister runs.
	/// </summary>
	public static class CarbonNetworkMessageRegistrar
	{
		#region Methods

		/// <summary>
		/// Passes each message class's ConstructMessage as the builder for its MessageType. Shown
		/// ConstructMessage methods ignore the reader and return an instance with placeholder
		/// values. Those values are replaced only when the class's Read runs.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void Register(NetworkMessageFactory messageFactory)
		{
			messageFactory.RegisterMessageType(MessageType.PlayerGroupPresence, PlayerGroupPresenceMessage.ConstructMessage);
			messageFactory.RegisterMessageType(MessageType.PartyJoinLobby, PartyJoinLobbyMessage.ConstructMessage);
			messageFactory.RegisterMessageType(MessageType.PartyMetaData, PartyMetaDataMessage.ConstructMessage);
			messageFactory.RegisterMessageType(MessageType.LobbyCountdownStart, LobbyCountdownStartMessage.ConstructMessage);
			messageFactory.RegisterMessageType(MessageType.LobbyCountdownFinish, LobbyCountdownFinishMessage.ConstructMessage);
			messageFactory.RegisterMessageType(MessageType.LobbyCountdownFinishAck, LobbyCountdownFinishAckMessage.ConstructMessage);
			messageFactory.RegisterMessageType(MessageType.LobbyCountdownCancel, LobbyCountdownCancelMessage.ConstructMessage);
			messageFactory.RegisterMessageType(MessageType.LobbyCountdownCancelRequest, LobbyCountdownCancelRequestMessage.ConstructMessage);
			messageFactory.RegisterMessageType(MessageType.LobbyLoadingStart, LobbyLoadingStartMessage.ConstructMessage);
			messageFactory.RegisterMessageType(MessageType.LobbyLoadingFinish, LobbyLoadingFinishMessage.ConstructMessage);
			// The enum member and the class name order their words differently. LobbyKickPlayer is
			// built by LobbyPlayerKickMessage.
			messageFactory.RegisterMessageType(MessageType.LobbyKickPlayer, LobbyPlayerKickMessage.ConstructMessage);
			messageFactory.RegisterMessageType(MessageType.LobbyMetaData, LobbyMetaDataMessage.ConstructMessage);
			messageFactory.RegisterMessageType(MessageType.LobbyMigrate, LobbyMigrateMessage.ConstructMessage);
			messageFactory.RegisterMessageType(MessageType.LobbyChat, LobbyChatMessage.ConstructMessage);
			messageFactory.RegisterMessageType(MessageType.LobbySessionStart, LobbySessionStartMessage.ConstructMessage);
			messageFactory.RegisterMessageType(MessageType.LobbyHostMigrate, LobbyHostMigrateMessage.ConstructMessage);
			messageFactory.RegisterMessageType(MessageType.SessionPlayerAPM, SessionPlayerAPMMessage.ConstructMessage);
			messageFactory.RegisterMessageType(MessageType.SessionPlayerSurrenderVote, SessionPlayerSurrenderVoteMessage.ConstructMessage);
			messageFactory.RegisterMessageType(MessageType.SessionPlayerVariancePing, SessionPlayerVariancePingMessage.ConstructMessage);
		}

		/// <summary>
		/// Removes by MessageType alone, so it undoes Register regardless of which builder was
		/// registered for each key.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void Deregister(NetworkMessageFactory messageFactory)
		{
			messageFactory.DeregisterMessageType(MessageType.PlayerGroupPresence);
			messageFactory.DeregisterMessageType(MessageType.PartyJoinLobby);
			messageFactory.DeregisterMessageType(MessageType.PartyMetaData);
			messageFactory.DeregisterMessageType(MessageType.LobbyCountdownStart);
			messageFactory.DeregisterMessageType(MessageType.LobbyCountdownFinish);
			messageFactory.DeregisterMessageType(MessageType.LobbyCountdownFinishAck);
			messageFactory.DeregisterMessageType(MessageType.LobbyCountdownCancel);
			messageFactory.DeregisterMessageType(MessageType.LobbyCountdownCancelRequest);
			messageFactory.DeregisterMessageType(MessageType.LobbyLoadingStart);
			messageFactory.DeregisterMessageType(MessageType.LobbyLoadingFinish);
			messageFactory.DeregisterMessageType(MessageType.LobbyKickPlayer);
			messageFactory.DeregisterMessageType(MessageType.LobbyMetaData);
			messageFactory.DeregisterMessageType(MessageType.LobbyMigrate);
			messageFactory.DeregisterMessageType(MessageType.LobbyChat);
			messageFactory.DeregisterMessageType(MessageType.LobbySessionStart);
			messageFactory.DeregisterMessageType(MessageType.LobbyHostMigrate);
			messageFactory.DeregisterMessageType(MessageType.SessionPlayerAPM);
			messageFactory.DeregisterMessageType(MessageType.SessionPlayerSurrenderVote);
			messageFactory.DeregisterMessageType(MessageType.SessionPlayerVariancePing);
		}

		#endregion
	}       
}
