using System.Net.NetworkInformation;

namespace Carbon.Network
{
	/// <summary>
	///		High level definition of network availability requirements for host MP game. 
	///	</summary>
	public enum NetworkConnectivityState
	{
		/// <summary>
		/// NotSet, the default value, means no state has been detected yet.
		/// </summary>
		NotSet,
		Disconnected,
		Connected
	}

	/// <summary>
	///		Network availability change notifications
	/// </summary>
	/// <param name="connectivity">
	///		The new connectivity state of the host
	/// </param>
	public delegate void NetworkConnectivityChangeHandler(NetworkConnectivityState connectivity);
}
