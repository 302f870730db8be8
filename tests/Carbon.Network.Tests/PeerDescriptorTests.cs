/*
 * Checks that a CarbonPeerDescriptor filled with player, local, global and tag details survives a
 * write to a MemoryStream through BinaryStreamWriter and a read back through BinaryStreamReader.
 * It also checks that IPv4 and IPv6 endpoint strings parse and print back unchanged, and that
 * endpoints written one after another read back in that order. The last test checks that the
 * endpoint comparers match two separately built endpoints once they share an EndpointID.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using Carbon.Core.IO.Streams;
using Carbon.Network;
using Xunit;

namespace Carbon.Network.Tests
{
    public class PeerDescriptorTests
    {
        [Fact]
        public void DescriptorWrittenAndReadBackIsEqual()
        {
            var descriptor = CarbonPeerDescriptor.CreateEmptyDescriptor();
            descriptor.SetPlayerDetails(new NetworkPlayerID(42), "player");
            descriptor.SetLocalDetails(1400,
                new[] { IPv4EndpointFactory.Create("ipv4://127.0.0.1:5000"), IPv4EndpointFactory.Create("ipv4://192.0.2.1:5001") },
                new[] { PhysicalAddress.Parse("00-11-22-33-44-55") },
                new[] { IPv6EndpointFactory.Create("ipv6://[fe80::1]:5000") });
            descriptor.SetGlobalDetails(1400, NatType.FullCone, IPv4EndpointFactory.Create("ipv4://198.51.100.4:6000"), IPv6EndpointFactory.Create("ipv6://[2001:db8::1]:6000"));
            descriptor.AddTag("tag");

            var stream = new MemoryStream();
            descriptor.Write(new BinaryStreamWriter(stream));
            // The writer leaves the stream at its end, so the stream is rewound before the copy
            // reads from it.
            stream.Position = 0;
            var copy = CarbonPeerDescriptor.CreateEmptyDescriptor();
            copy.Read(new BinaryStreamReader(stream));

            // Equality is checked through the IPeerDescriptor overload. The spot checks that
            // follow confirm that list order, NAT type and player ID came through, not only that
            // the two compare equal.
            Assert.True(copy.Equals((IPeerDescriptor)descriptor));
            Assert.Equal(2, copy.LocalIPv4Endpoints.Count);
            Assert.Equal(new IPEndPoint(IPAddress.Parse("192.0.2.1"), 5001), copy.LocalIPv4Endpoints[1].Endpoint);
            Assert.Equal(NatType.FullCone, copy.NATType);
            Assert.Equal(new NetworkPlayerID(42), copy.PlayerID);
            // The copy doesn't equal the prototype of an empty descriptor, so equality depends on
            // the details that were filled in.
            Assert.False(copy.Equals(CarbonPeerDescriptor.CreateEmptyDescriptor().ExtractPrototype()));
        }

        [Fact]
        public void EndpointStringsParseAndMalformedOnesAreRefused()
        {
            var v4 = IPv4EndpointFactory.Create("ipv4://203.0.113.20:7777");
            Assert.Equal(new IPEndPoint(IPAddress.Parse("203.0.113.20"), 7777), v4.Endpoint);
            Assert.Equal("ipv4://203.0.113.20:7777", IPv4EndpointFactory.StringRepresentation(v4));

            var v6 = IPv6EndpointFactory.Create("ipv6://[2001:db8::5]:7778");
            Assert.Equal(new IPEndPoint(IPAddress.Parse("2001:db8::5"), 7778), v6.Endpoint);
            Assert.Equal("ipv6://[2001:db8::5]:7778", IPv6EndpointFactory.StringRepresentation(v6));

            // The two factories fail differently: a bad IPv4 address raises a FormatException or a
            // subclass of it, while a bad IPv6 address yields null.
            Assert.ThrowsAny<FormatException>(() => IPv4EndpointFactory.Create("ipv4://not-an-address:1"));
            Assert.Null(IPv6EndpointFactory.Create("ipv6://[zz::1]:1"));
        }

        [Fact]
        public void EndpointsWriteAndReadBackAlike()
        {
            var stream = new MemoryStream();
            var writer = new BinaryStreamWriter(stream);
            IPv4EndpointFactory.Create("ipv4://127.0.0.1:1234").Write(writer);
            IPv6EndpointFactory.Create("ipv6://[::1]:4321").Write(writer);
            // Reads follow the write order, IPv4 then IPv6, from the rewound stream.
            stream.Position = 0;
            var reader = new BinaryStreamReader(stream);

            Assert.Equal(new IPEndPoint(IPAddress.Loopback, 1234), IPv4EndpointFactory.CreateFromStream(reader).Endpoint);
            Assert.Equal(new IPEndPoint(IPAddress.IPv6Loopback, 4321), IPv6EndpointFactory.CreateFromStream(reader).Endpoint);
        }

        [Fact]
        public void ComparersFindAnotherEndpointWithTheSameID()
        {
            IPv4Endpoint a = IPv4EndpointFactory.Create("ipv4://127.0.0.1:1234"), b = IPv4EndpointFactory.Create("ipv4://127.0.0.1:1234");
            // Both endpoints get the same ID, so each set built on a comparer must find b even
            // though only a was added.
            a.EndpointID = b.EndpointID = 7;

            // One comparer serves both the CarbonEndpoint set and the IEndpoint set, while the
            // typed comparer serves the IPv4Endpoint set.
            Assert.Contains(b, new HashSet<CarbonEndpoint>(new[] { a }, CarbonEndpointComparer.Comparer));
            Assert.Contains(b, new HashSet<IEndpoint>(new[] { a }, CarbonEndpointComparer.Comparer));
            Assert.Contains(b, new HashSet<IPv4Endpoint>(new[] { a }, TypedCarbonEndpointComparer<IPv4Endpoint>.Comparer));
        }
    }
}
