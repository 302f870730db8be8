/*
 * Callbacks for network information changes and peer descriptor updates, given by descriptor or
 * endpoint ID.
 */
using System.Net.NetworkInformation;

namespace Carbon.Network
{
	public delegate void NetworkInformationChangedDelegate();
	public delegate void NetworkPeerDescriptorChangedDelegate(IPeerDescriptor descriptor);
	public delegate void PeerDescriptorUpdated(uint endpointID);
}
