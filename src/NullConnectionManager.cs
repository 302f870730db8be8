/*
 * Connection manager that reports networking as enabled and matchmaking as connected. Its listener
 * controls do nothing, and its player checks succeed for any list.
 */
namespace Carbon.Network
{
	using System.Collections.Generic;
	using System.Runtime.CompilerServices;

	public class NullConnectionManager : ConnectionManagerBase
	{
        #region Properties
        
        public override bool IsNetworkingEnabled
        {
	        [MethodImpl(MethodImplOptions.NoInlining)]
	        get => true;
        }

        public override bool IsMatchMakingConnected
        {
	        [MethodImpl(MethodImplOptions.NoInlining)]
	        get => true;
        }

        #endregion

        #region Constructors
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        public NullConnectionManager()
        {
        }

        #endregion

        #region Methods

		[MethodImpl(MethodImplOptions.NoInlining)]
		public override void ShutdownConnectionListener()
		{
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public override void RestartConnectionListener()
		{
		}

		/// <summary>
		/// Returns true without reading the list, so an empty or null list also passes.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public override bool IsConnectedToPlayers(List<NetworkPlayerID> connectedPlayers)
		{
			return true;
		}

		/// <summary>
		/// Also returns true for any input, so callers see players as both connected and fully
		/// disconnected at once.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public override bool IsDisconnectedFromAllPlayers(List<NetworkPlayerID> players)
		{
			return true;
		}
        
        #endregion
	}
}
