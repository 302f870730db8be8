/*
 * Event raised when a lobby countdown finishes. Type records which side saw it finish; the player
 * and lobby IDs go to NetworkPlayerEventBase.
 */
namespace Carbon.Network
{
	using System.Runtime.CompilerServices;

	#region Usings

	#endregion

	public class LobbyCountdownFinishEvent : NetworkPlayerEventBase
	{
		#region Constants

		/// <summary>
		/// Either a client got the host's notice, or the host got every client's confirmation.
		/// </summary>
		public enum CountdownType
		{
			ClientReceivedHostNotification,
			HostReceivedAllClientConfirmations
		}

		#endregion

		#region Fields

		#endregion

		#region Properties

		public CountdownType Type
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get;
			[MethodImpl(MethodImplOptions.NoInlining)]
			private set;
		}

		#endregion

		public LobbyCountdownFinishEvent(NetworkPlayerID playerID, ulong lobbyID, CountdownType type)
			: base(playerID, lobbyID)
		{
			this.Type = type;
		}
	}
}
