namespace Carbon.Network
{
	using System.Runtime.CompilerServices;
	using Core.Events;

	/// <summary>
	/// Reports a change in matchmaking connectivity. State has a private setter, so it is filled in
	/// outside the shown code.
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
	}
}
