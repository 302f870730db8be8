/// <summary>
/// Provides detailed telemetry on the flow of unreliable and reliable datagrams
/// as well as acknowledgements sent and received between two peers.
/// </summary>
namespace Carbon.Network
{
    /// <summary>
    /// Per-peer packet counters for one endpoint.
    /// </summary>
    public class EndpointTelemetryDatapoint
    {
        public IPeerDescriptor Endpoint { get; set; }

        public uint UnreliablePacketsSent { get; set; }

        public uint UnreliablePacketsReceived { get; set; }

        public uint ReliablePacketsSent { get; set; }

        public uint ReliablePacketsResent { get; set; }

        public uint ReliablePacketsResentOnRequest { get; set; }
    }
}
