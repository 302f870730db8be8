using System;
using System.Linq;
using Carbon.Core.IO.Streams;
using System.Net;
using Carbon.Core.Net;

namespace Carbon.Network
{
    /// <summary>
    /// Basic wrapper around IPEndPoint for 18 byte (including 2 byte port) IPV6 addresses. The class implements
    /// the IPv6 interface.This class casts to a string trivially and all values assigned
    /// to it must be done so in the constructor. This object is interconvertable between its class type and
    /// string representation.
    /// </summary>
    public sealed class IPv6Endpoint : CarbonEndpoint
    {
        public static readonly IPv6Endpoint None;

        private IPEndPoint mEndpoint;

        /// <summary>
        /// The underlying end point for the endpoint.
        /// </summary>
        public override IPEndPoint Endpoint
        {
            get { return this.mEndpoint; }
            protected set { this.mEndpoint = value; }
        }

        /// <summary>
        /// Initializes an empty IPv6 endpoint.
        /// </summary>
        public IPv6Endpoint(){}

        /// <summary>
        /// Initializes an IPv6 endpoint from an existing IPv6 end point and port
        /// by re-versioning the assigned address.
        /// </summary>
        /// <param name="endpoint">The IP end point to embed in this endpoint.</param>
        public IPv6Endpoint(IPEndPoint endpoint) {
            this.mEndpoint = endpoint;
            // Changes the Address of the IPEndPoint the caller passed in, because that same object
            // is stored. IPv4 addresses become IPv4-mapped IPv6 addresses.
            this.mEndpoint.Address = this.mEndpoint.Address.MapToIPv6();
        }

        /// <summary>
        /// Initializes an IPv6 endpoint from an existing IPv6 address and port
        /// by versioning the assigned address.
        /// </summary>
        /// <param name="address">The IP address to embed in this endpoint.</param>
        /// <param name="port">The port to embed on this endpoint.</param>
        public IPv6Endpoint(IPAddress address, UInt16 port) : this(new IPEndPoint(address, port)) {}

        public override string ToString() {
            return this.Endpoint.Address + ":" + this.Endpoint.Port;
        }

        public override void Write(BinaryStreamWriter writer) {
            // Layout: 16 address bytes, then the port in big-endian order: 18 bytes in total.
            // Maps to IPv6 again, so exactly 16 address bytes are always written.
            writer.Write(this.mEndpoint.Address.MapToIPv6().GetAddressBytes());
            writer.WriteBE(this.mEndpoint.Port);
        }

        public override void Read(BinaryStreamReader reader) {
            byte[] raw = reader.ReadBytes(16);
            this.Endpoint = new IPEndPoint(new IPAddress(raw), reader.ReadUInt16BE());
        }

        static IPv6Endpoint() {
            IPv6Endpoint.None = new IPv6Endpoint(IPAddress.IPv6None, 0);
        }
    }
}
