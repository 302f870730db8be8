#if CARBON

namespace Carbon.Network
{
	public static class PeerEndpointUtilities
	{
		public static IEndpoint GetPreferredAddress(IPeerDescriptor remoteDescriptor, IPeerDescriptor localDescriptor)
		{
			IEndpoint endpoint;
			endpoint = FindEndpointFromSameAddress(remoteDescriptor, localDescriptor.ExternalEndpoint);

			if (endpoint != null)
			{
				return endpoint;
			}

			IEndpoint preferredPrivate;
			preferredPrivate = FindEndpointFromSameAddress(remoteDescriptor, localDescriptor.PrivateEndpoint);

			if (preferredPrivate != null)
			{
				return preferredPrivate;
			}

			return remoteDescriptor.ExternalEndpoint;
		}

		static int CompareBytes(byte[] first, byte[] second, int bytesToCompare)
		{
			for (int i = 0; i < bytesToCompare; i++)
			{
				if (first[i] != second[i])
				{
					return first[i] - second[i];
				}
			}

			return 0;
		}

		public static IEndpoint FindEndpointFromSameAddress(IPeerDescriptor peerDescriptor, IEndpoint checkEndpoint)
		{
			if (checkEndpoint == null)
			{
				return null;
			}

			IEndpoint endpoint;
			peerDescriptor.TryGetEndpointByFamily(checkEndpoint.Family, out endpoint);

			if (endpoint == null)
			{
				return null;
			}

			if (CompareBytes(endpoint.Address, checkEndpoint.Address, 4) != 0)
			{
				return null;
			}

			return endpoint;
		}
	}
}

#endif
