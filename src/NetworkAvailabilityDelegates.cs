/*
 * Callback reporting whether the network is available after a change.
 */
namespace Carbon.Network
{
	public delegate void NetworkAvailabilityChangedDelegate(bool isAvailable);
}
