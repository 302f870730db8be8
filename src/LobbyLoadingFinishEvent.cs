/*
 * Event carrying the gameplay peer descriptor of a player who finished loading, addressed to the
 * lobby through NetworkPlayerEventBase.
 */
namespace Carbon.Network
{
	using System.Runtime.CompilerServices;

	#region Usings

	#endregion

	public class LobbyLoadingFinishEvent : NetworkPlayerEventBase
	{
		#region Properties

		public IPeerDescriptor GameplayPeerIdentity
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get;
			[MethodImpl(MethodImplOptions.NoInlining)]
			private set;
		}

		#endregion

		public LobbyLoadingFinishEvent(NetworkPlayerID playerID, ulong lobbyID, IPeerDescriptor gameplayPeerIdentity)
			: base(playerID, lobbyID)
		{
			this.GameplayPeerIdentity = gameplayPeerIdentity;
		}
	}
}
