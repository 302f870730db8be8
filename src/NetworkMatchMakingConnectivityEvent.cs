namespace Carbon.Network
{
	using System.Runtime.CompilerServices;
	using Core.Events;

	/// <summary>
	/// Reports a change in matchmaking connectivity. State is filled in by the constructor.
	/// </summary>
	public class NetworkMatchMakingConnectivityEvent : NetworkEventBase
	{
		#region Properties

		public NetworkConnectivityState State
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get;
			[MethodImpl(MethodImplOptions.NoInlining)]
			private set;
		}

		#endregion

		/// <summary>
		/// Uses ulong.MaxValue as the group id because matchmaking connectivity belongs to no group.
		/// </summary>
		public NetworkMatchMakingConnectivityEvent(NetworkConnectivityState state)
			: base(ulong.MaxValue)
		{
			this.State = state;
		}
	}
}
