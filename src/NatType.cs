/*
 * Classifies NAT behaviour from Unknown and None through the cone and numbered types to Symmetric,
 * with callbacks for a STUN query result and for adding or removing servers.
 */
using System.Net;
using System.Net.Sockets;

using Carbon.Core;

namespace Carbon.Network
{
	public enum NatType
	{
		Unknown,
		None,
		FullCone,
		RestrictedCone,
		PortRestrictedCone,
		Type4_ADM_EIF,
		Type5_ADM_ADF,
		Type6_ADM_APDF,
		Type7_APDM_EIF,
		Type8_ADPM_ADF,
		Symmetric
	}

	public delegate void NATQueryCompletionDelegate(CarbonEndpoint stunServer, NatType natType, IPEndPoint publicIPv4Endpoint, IPEndPoint publicIPv6Endpoint);
	public delegate void NATServerDependencyAddedDelegate(CarbonEndpoint additionalServer, bool useHostSocket);
	public delegate void NATServerDependencyRemovedDelegate(CarbonEndpoint additionalServer);
}
