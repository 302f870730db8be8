namespace Carbon.Network
{
    using Carbon.Core.IO.Streams;
    using Carbon.Core;
    using System;
    using System.Collections.Concurrent;
    using System.Linq;
    using System.Net;
    using System.IO.Compression;
    using System.Runtime.CompilerServices;
    using System.Text.RegularExpressions;

    public static class IPv6EndpointFactory
    {
        /// <summary>
        /// kIPv6Pattern is a const, so its value is fixed before this static field is initialised,
        /// even though it is declared below.
        /// </summary>
        private static readonly Regex kRegex = new Regex(kIPv6Pattern);

        private const string kIPv6Pattern = @"^ipv6://\[(.+?)\]:(\d+)";
        private const string kIPv6Format  = @"ipv6://[{0}]:{1}";

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IPv6Endpoint Create(string addressRepr)
        {
            // Takes a string representation of a socket endpoint. Valid only
            // for IPv6 addresses.
            Match m = kRegex.Match(addressRepr);
            if(m.Success==true)
            {
                // Attempt to strip [ and ] off the address component.
                string address = m.Groups[1].Value;
                string port    = m.Groups[2].Value;

                bool badAddr = false;

                if
                (
                    address.StartsWith("[") &&
                    address.EndsWith("]")
                )
                {
                    address = address.Substring(1, address.Length - 2);
                }

                IPAddress ip = null;
                // No address family check follows here, so any literal IPAddress.TryParse accepts
                // inside the brackets, IPv4 included, yields an IPv6Endpoint.
                if(IPAddress.TryParse(address, out ip)==false)
                {
                    badAddr = true;
                }

                ushort p = 0;
                // The pattern guarantees digits, so this fails only when the port exceeds 65535,
                // e.g. 70000, which then becomes port 0.
                if(ushort.TryParse(port, out p)==false)
                {
                    // Degenerate cases aren't necessarily errors. We can 
                    // fill in a single value for any datagram type. 
                    p = 0;
                }

                if(badAddr==false)
                {
                    return new IPv6Endpoint(ip, p);
                }
            }

            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IPv6Endpoint Create(IPEndPoint endpoint)
        {
            if(endpoint.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
            {
                // IPEndPoint ports lie in 0 to 65535, so the ushort cast keeps the value.
                return new IPv6Endpoint(
                        endpoint.Address, (ushort)endpoint.Port);
            }

            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IPv6Endpoint Create(IPAddress address, ushort port)
        {
            if(address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
            {
                return new IPv6Endpoint(address, port);
            }

            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IPv6Endpoint CreateFromStream(BinaryStreamReader reader)
        {
            // Read the address and port of a new endpoint from the stream.

            IPv6Endpoint newRemote = new IPv6Endpoint();
            newRemote.Read(reader);

            return newRemote;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string StringRepresentation(IPv6Endpoint endpoint)
        {
            // Convert an IPv6Address and port number into a string
            // representation.
            return string.Format(kIPv6Format, endpoint.Endpoint.Address, endpoint.Endpoint.Port);
        }
    }
}
