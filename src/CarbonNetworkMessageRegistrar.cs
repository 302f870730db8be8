namespace Carbon.Network
{
	using System.Runtime.CompilerServices;

	public static class CarbonNetworkMessageRegistrar
	{
		#region Methods

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void Register(NetworkMessageFactory messageFactory)
		{
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void Deregister(NetworkMessageFactory messageFactory)
		{
		}

		#endregion
	}       
}
