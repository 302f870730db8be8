using Carbon.Core.IO.Streams;

using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Carbon.Network
{
    public sealed class IPv4Endpoint : CarbonEndpoint
    {
        public static readonly IPv4Endpoint None = new IPv4Endpoint(IPAddress.None, 0);

        // Doubles both as a way to mined out wire messages (assuming the platform will instantiate concrete endpoints to prepare data) and a
        // dependency of the UDP manager when examining stream info.
        IPEndPoint mEndpoint;
        public override IPEndPoint Endpoint
        {
            get { return mEndpoint; }
            protected set
            {
                // Only IPv4 addresses are accepted. The check is a debug-only assert.
                Debug.Assert(value.AddressFamily == AddressFamily.InterNetwork, "UDPSessionConnectionManager.IPv4Endpoint type exspectes IPv4 formatted endpoints.");
                mEndpoint = value;
            }
        }

        public IPv4Endpoint() { }
        public IPv4Endpoint(IPEndPoint endpoint) { Endpoint = endpoint; }
        public IPv4Endpoint(IPAddress address, ushort port) { Endpoint = new IPEndPoint(address, port); }

        public override string ToString()
        {
            return Endpoint.ToString();
        }

        public override void Write(BinaryStreamWriter writer)
        {
            // The address is written as 4 raw bytes, then the port as a uint, giving 8 bytes in
            // total. Read expects exactly this layout.
            writer.Write(Endpoint.Address.GetAddressBytes());
            writer.Write((uint)Endpoint.Port);
        }

        public override void Read(BinaryStreamReader reader)
        {
            byte[] lAddressBytes = new byte[4];
            reader.Read(lAddressBytes, 0, 4);
            // Reads the port back from a uint and narrows it to ushort. This round-trips because
            // Write widened a port that is at most 65535.
            Endpoint = new IPEndPoint(new IPAddress(lAddressBytes), (ushort)reader.ReadUInt32());
        }
    }
}
