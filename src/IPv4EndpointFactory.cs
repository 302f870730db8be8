using System;
using System.Net;

using Carbon.Core.IO.Streams;
using System.Text.RegularExpressions;

namespace Carbon.Network
{
    public static class IPv4EndpointFactory
    {
        private const string kIPv4Format = "ipv4://{0}:{1}";
        /// <summary>
        /// The port is optional; each octet allows one to three digits, so values above 255 pass
        /// the pattern and are left to IPAddress.Parse.
        /// </summary>
        private const string kIPv4Pattern = @"^ipv4://(\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3})(:(\d+))?$";
        private static readonly Regex kRegex = new Regex(kIPv4Pattern);

        public static IPv4Endpoint Create(string addressRepr)
        {
            if (string.IsNullOrEmpty(addressRepr))
            {
                // Both null and empty input land here.
                throw new ArgumentNullException();
            }

            // The match result is not checked, so a string that fails the pattern reaches
            // IPAddress.Parse with an empty group and throws there.
            var matches = kRegex.Match(addressRepr);
            var port = matches.Groups[3].Success ? ushort.Parse(matches.Groups[3].Value) : (ushort) 3724;
            // Building a new IPAddress from the parsed bytes gives the endpoint its own address
            // instance.
            var bytes = IPAddress.Parse(matches.Groups[1].Value).GetAddressBytes();

            return new IPv4Endpoint(new IPEndPoint(new IPAddress(bytes), port));
        }

        public static IPv4Endpoint Create(IPAddress address, ushort port)
        {
            var bytes = address.GetAddressBytes();
            return new IPv4Endpoint(new IPEndPoint(new IPAddress(bytes), port));
        }

        public static IPv4Endpoint Create(IPEndPoint endpoint)
        {
            var bytes = endpoint.Address.GetAddressBytes();
            return new IPv4Endpoint(new IPEndPoint(new IPAddress(bytes), endpoint.Port));
        }

        public static IPv4Endpoint CreateFromStream(BinaryStreamReader reader)
        {
            var endpoint = new IPv4Endpoint();
            endpoint.Read(reader);
            return endpoint;
        }

        public static string StringRepresentation(IPv4Endpoint endpoint)
        {
            return string.Format(kIPv4Format, endpoint.Endpoint.Address, endpoint.Endpoint.Port);
        }

    }
}
